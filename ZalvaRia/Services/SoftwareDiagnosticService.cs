/*
 * Runs a layered signing diagnosis for one program profile and one chosen certificate, and returns
 * a list of checks plus a single verdict. RunAsync drives the whole run. It resolves the profile
 * from a JSON catalog that is loaded once on first use, then looks up the certificate by
 * thumbprint in the current user's personal store. It then appends checks layer by layer to the
 * response's shared Checks list: token (1), Windows link (2), certificate (3), program
 * requirements (4) and environment (5). Guard and GuardAsync turn any exception from a check into
 * a warn entry, so one failing probe does not stop the run. ComputeVerdict must run last, because
 * the lowest layer holding a fail decides the verdict.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using ZalvaRia.Models;
using MiriVo.Pki;
using MiriVo.Pki.cert;
using Microsoft.Win32;
using LogFactory = MiriVo.Pki.LogFactory;

namespace ZalvaRia.Services
{
    /// <summary>
    /// Chẩn đoán tình trạng ký số của một phần mềm trên máy khách:
    /// phân lớp token → chứng thư → kho Windows → phần mềm → môi trường.
    /// Việc suy luận (khai báo yêu cầu của từng phần mềm) nằm ở đây; catalog
    /// nghiệp vụ là Data/software-profiles.json.
    /// </summary>
    public class SoftwareDiagnosticService
    {
        /// <summary>
        /// One client is shared by every instance and request. The 6-second timeout bounds each
        /// clock probe and each endpoint probe, so slow networks add at most about 6 seconds per
        /// probe.
        /// </summary>
        private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = true })
        { Timeout = TimeSpan.FromSeconds(6) };

        private readonly SoftwareInventoryService _inventory;
        /// <summary>
        /// Lazy delays reading the catalog file until the first call that needs it, not
        /// construction. LoadCatalog catches every exception and always returns a catalog, so the
        /// Lazy never caches a failure and Value is never null.
        /// </summary>
        private readonly Lazy<SoftwareProfileCatalog> _catalog;

        public SoftwareDiagnosticService(SoftwareInventoryService inventory)
        {
            _inventory = inventory;
            _catalog = new Lazy<SoftwareProfileCatalog>(LoadCatalog);
        }

        /// <summary>
        /// The file sits under Data next to the application binaries, and JSON property names match
        /// case-insensitively. A missing file, malformed JSON or a literal JSON null all give an
        /// empty catalog. The first two are also logged, so the service keeps running with no
        /// profiles instead of throwing.
        /// </summary>
        private static SoftwareProfileCatalog LoadCatalog()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Data", "software-profiles.json");
            try
            {
                var json = File.ReadAllText(path);
                return JsonSerializer.Deserialize<SoftwareProfileCatalog>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new SoftwareProfileCatalog();
            }
            catch (Exception ex)
            {
                LogFactory.Error("SoftwareDiagnostic: cannot load " + path + ": " + ex.Message);
                return new SoftwareProfileCatalog();
            }
        }

        /// <summary>
        /// Installed is three-valued. It is null when the profile has no detection patterns,
        /// because there is nothing to test, and otherwise it reports whether the inventory found
        /// any match. For example, Detect = [] gives null, and Detect = ["X"] with no installed
        /// match gives false.
        /// </summary>
        public List<SoftwareProfileStatus> GetProfiles()
            => _catalog.Value.Profiles.Select(p =>
            {
                var matches = _inventory.Find(p.Detect);
                return new SoftwareProfileStatus
                {
                    Id = p.Id, Name = p.Name, Category = p.Category, Description = p.Description,
                    Installed = p.Detect.Count == 0 ? null : matches.Count > 0,
                    Matches = matches
                };
            }).ToList();

        /// <summary>
        /// Only certificates with a private key are listed, since only those could sign. The sort
        /// puts unexpired first (false sorts before true), then hardware-backed before others
        /// (descending on the bool), then subject alphabetically.
        /// </summary>
        public List<SigningCertInfo> ListSigningCerts()
        {
            var list = new List<SigningCertInfo>();
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            foreach (var c in store.Certificates)
            {
                if (!c.HasPrivateKey) continue;
                list.Add(ToInfo(c));
            }
            return list.OrderBy(c => c.Expired).ThenByDescending(c => c.Hardware)
                       .ThenBy(c => c.Subject).ToList();
        }

        /// <summary>
        /// Hardware is true only for a hardware provider that is not also remote. A remote-signing
        /// certificate therefore counts as non-hardware, and RunAsync treats it like a soft key by
        /// skipping layer 1. Expired compares local now against NotAfter, and NotAfter is shown as
        /// day/month/year.
        /// </summary>
        private static SigningCertInfo ToInfo(X509Certificate2 c)
        {
            var provider = KeyProviderInfo.GetProviderName(c);
            return new SigningCertInfo
            {
                Thumbprint = c.Thumbprint,
                Serial = c.SerialNumber,
                Subject = c.GetNameInfo(X509NameType.SimpleName, false),
                Issuer = c.GetNameInfo(X509NameType.SimpleName, true),
                NotAfter = c.NotAfter.ToString("dd/MM/yyyy"),
                Expired = DateTime.Now > c.NotAfter,
                Provider = provider,
                Hardware = KeyProviderInfo.IsHardwareProvider(provider) && !KeyProviderInfo.IsRemoteProvider(provider)
            };
        }

        /// <summary>
        /// A blank thumbprint returns null without opening the store. Otherwise the input is
        /// trimmed and compared ignoring case, and the first match is returned. A null result makes
        /// RunAsync skip the bridge, certificate and test-sign steps.
        /// </summary>
        private static X509Certificate2? FindStoreCert(string thumbprint)
        {
            if (string.IsNullOrWhiteSpace(thumbprint)) return null;
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates.FirstOrDefault(c =>
                string.Equals(c.Thumbprint, thumbprint.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // ── Chẩn đoán ─────────────────────────────────────────────────

        public async Task<SoftwareCheckResponse> RunAsync(SoftwareCheckRequest req)
        {
            // The profile falls back in three steps: the exact id, then the catalog's "khac"
            // profile, then a bare profile whose id and name are both the requested id.
            var profile = _catalog.Value.Profiles.FirstOrDefault(p => p.Id == req.ProfileId)
                          ?? _catalog.Value.Profiles.FirstOrDefault(p => p.Id == "khac")
                          ?? new SoftwareProfile { Id = req.ProfileId, Name = req.ProfileId };
            // This lookup happens before any token scan, so a certificate whose token was just
            // removed can still be found here if Windows kept it in the store.
            var cert = FindStoreCert(req.Thumbprint);
            var resp = new SoftwareCheckResponse
            {
                ProfileId = profile.Id,
                ProfileName = profile.Name,
                Certificate = cert != null ? ToInfo(cert) : null,
                CheckedAt = DateTime.Now.ToString("o")
            };
            // Every layer helper appends to this same list, so the final order of checks is
            // exactly the order of the calls below.
            var checks = resp.Checks;

            // Lớp 1 — token/đầu đọc/driver/PIN (bỏ qua với chứng thư mềm/ký từ xa).
            bool softKey = resp.Certificate != null && !resp.Certificate.Hardware;
            // The list stays empty when layer 1 is skipped or the scan times out. In that case
            // AddBridgeChecks finds no token copy and adds no bridge.match entry.
            var p11Certs = new List<TkCert>();
            // Layer 1 runs when no certificate was found or the certificate is hardware-backed;
            // soft and remote keys skip it.
            if (!softKey)
            {
                // Reader listing and PKCS#11 enumeration run together on a thread-pool thread. The
                // tuple's first item is the reader scan and the second is the token certificates.
                var tokenTask = Task.Run(() => (SmartCardReaderProbe.ListReaders(), CertUtils.GetP11Certificates()));
                // The scan races a 12-second delay. If the delay wins, the scan task is not
                // cancelled; the run just stops waiting for it.
                var done = await Task.WhenAny(tokenTask, Task.Delay(TimeSpan.FromSeconds(12)));
                // IsCompletedSuccessfully keeps a faulted or cancelled scan out of this branch, so
                // reading Result here cannot rethrow the scan's exception; such scans get the same
                // warn as a timeout.
                if (done == tokenTask && tokenTask.IsCompletedSuccessfully)
                {
                    // A null certificate list from the scan is normalised to an empty list so
                    // later matching can enumerate it.
                    p11Certs = tokenTask.Result.Item2 ?? new List<TkCert>();
                    AddTokenChecks(checks, tokenTask.Result.Item1, p11Certs, resp.Certificate);
                }
                else
                {
                    checks.Add(Check("token.scan", 1, "warn",
                        "Không đọc xong thông tin token trong thời gian cho phép",
                        "Driver token phản hồi quá chậm hoặc bị treo.",
                        "Rút token ra, cắm lại rồi chạy lại kiểm tra."));
                }
                // The token-manager check runs whatever the scan outcome was, and it is guarded on
                // its own.
                Guard(checks, "token.manager", 1, () => AddTokenManagerCheck(checks));
            }

            // Lớp 2/3 — chứng thư. Thẻ chọn thủ công có thể đã bị rút khỏi kho.
            if (cert == null)
            {
                // The skip message distinguishes two cases: nothing was selected, or a thumbprint
                // was given but is no longer in the store.
                var why = string.IsNullOrWhiteSpace(req.Thumbprint)
                    ? "Chưa chọn chứng thư nên bỏ qua kiểm tra chứng thư và ký thử."
                    : "Không tìm thấy chứng thư đã chọn trong kho Windows (có thể token vừa bị rút).";
                checks.Add(Check("cert.none", 2, "skip", "Bỏ qua kiểm tra chứng thư", why));
            }
            else
            {
                // Each of the four certificate-side steps is guarded separately, so an exception
                // in one becomes a warn under that step's id and the next step still runs.
                Guard(checks, "bridge", 2, () => AddBridgeChecks(checks, cert, p11Certs));
                await GuardAsync(checks, "bridge.windows", 2, () => AddWindowsDriverChecksAsync(checks, cert));
                Guard(checks, "cert.basic", 3, () => AddCertificateChecks(checks, cert));
                await GuardAsync(checks, "cert.revocation", 3, () => AddRevocationCheckAsync(checks, cert));
            }

            // Ký thử thật
            if (req.TestSign && cert != null)
                resp.TestSign = await Task.Run(() => TestSignService.Run(cert));

            // Lớp 4 — yêu cầu phần mềm đích
            foreach (var r in profile.Requirements)
            {
                // Requirements flagged TokenOnly only apply to token-backed keys, so they are
                // dropped for soft and remote certificates.
                if (softKey && r.TokenOnly) continue;
                Guard(checks, "sw." + r.Type, 4, () => AddRequirementCheck(checks, r));
            }

            // Lớp 5 — môi trường
            await GuardAsync(checks, "env.clock", 5, () => AddClockCheckAsync(checks));
            // Endpoints are probed one after another, and each is guarded on its own.
            foreach (var url in profile.Endpoints)
                await GuardAsync(checks, "env.endpoint", 5, () => AddEndpointCheckAsync(checks, url));

            // The verdict reads every check and the test-sign result, so it must stay after all
            // layers.
            ComputeVerdict(resp, profile);
            return resp;
        }

        // ── Lớp 1: token ──────────────────────────────────────────────

        private static void AddTokenChecks(List<DiagnosticCheck> checks,
            (List<ReaderStatus> Readers, string? ScError) scan, List<TkCert> p11Certs, SigningCertInfo? cert)
        {
            // This is true when there is no certificate or a hardware one. It makes a missing
            // reader or empty reader a fail; otherwise the same finding is only info.
            var tokenDeviceMissing = cert == null || cert.Hardware;
            var (readers, scError) = scan;

            // A PC/SC service error takes precedence, and the reader list is not inspected in that
            // case. With no error, an empty list means no device at all; otherwise one ok entry
            // names every reader that holds a card.
            if (!string.IsNullOrEmpty(scError))
            {
                checks.Add(Check("token.pcsc", 1, "fail",
                    "Dịch vụ Smart Card (PC/SC) của Windows không hoạt động", scError,
                    "Mở services.msc, đặt dịch vụ \"Smart Card\" ở chế độ Automatic và bấm Start (cần quyền quản trị), rồi cắm lại token.",
                    "token-khong-nhan"));
            }
            else if (readers.Count == 0)
            {
                checks.Add(Check("token.reader", 1, tokenDeviceMissing ? "fail" : "info",
                    "Windows không thấy đầu đọc/token nào",
                    "Không có thiết bị Smart Card nào đang kết nối.",
                    "Cắm token trực tiếp vào cổng USB của máy (không qua hub), thử cổng khác; cài lại driver của nhà cung cấp token.",
                    "token-khong-nhan"));
            }
            else
            {
                // A single reader with a card is enough for ok. When none has a card, the detail
                // lists every reader with its state.
                var withCard = readers.Where(r => r.CardPresent).ToList();
                checks.Add(withCard.Count > 0
                    ? Check("token.reader", 1, "ok", "Đầu đọc đã nhận token",
                        string.Join("; ", withCard.Select(r => r.Name)))
                    : Check("token.reader", 1, tokenDeviceMissing ? "fail" : "info",
                        "Có đầu đọc nhưng chưa có token/thẻ bên trong",
                        string.Join("; ", readers.Select(r => r.Name + ": " + r.State)),
                        "Cắm lại token; nếu đèn token không sáng, thử cổng USB khác hoặc máy khác để loại trừ lỗi phần cứng.",
                        "token-khong-nhan"));
            }

            // Hãng token & PIN qua PKCS#11
            var pkcs11Tokens = p11Certs.Select(c => c.tkInfo).Where(t => t != null).GroupBy(t => t.SerialNumber).Select(g => g.First()).ToList();
            // The line above keeps one entry per token serial: null token info is dropped and the
            // first entry per serial is kept. A token holding three certificates therefore yields
            // one PIN check. With no PKCS#11 tokens, the severity is warn if some reader holds a
            // card and info otherwise, and the method returns before any PIN checks.
            if (pkcs11Tokens.Count == 0)
            {
                checks.Add(Check("token.pkcs11", 1, readers.Any(r => r.CardPresent) ? "warn" : "info",
                    "Không có driver PKCS#11 nào đọc được chứng thư trên token",
                    "Một số phần mềm ký (Java, trình duyệt) dùng driver PKCS#11 của nhà cung cấp.",
                    "Cài đúng phần mềm quản lý token/driver của nhà cung cấp chứng thư (VNPT-CA, Viettel-CA, FPT-CA, ...).",
                    "token-khong-nhan"));
                return;
            }
            foreach (var t in pkcs11Tokens)
            {
                var who = $"{t.Label?.Trim()} (serial {t.SerialNumber?.Trim()}, driver {t.DllName})";
                // The PIN state is checked in priority order: locked is a fail; final try or low
                // count is a warn, and the title prefers the final-try wording; otherwise the
                // token is reported ok under a different id, token.present.
                if (t.UserPinLocked)
                    checks.Add(Check("token.pin", 1, "fail", "Mã PIN của token đã bị khóa", who,
                        "Mở khóa bằng SO PIN ở tab \"Chẩn đoán Token\" hoặc liên hệ nhà cung cấp chứng thư.",
                        "token-khoa-pin", new DiagnosticAction { Type = "openTokenDiag", Label = "Mở Chẩn đoán Token" }));
                else if (t.UserPinFinalTry || t.UserPinCountLow)
                    checks.Add(Check("token.pin", 1, "warn",
                        t.UserPinFinalTry ? "Chỉ còn 1 lần nhập PIN trước khi token bị khóa" : "Token đã ghi nhận nhập sai PIN",
                        who, "Không thử PIN tùy tiện. Nhập sai thêm có thể khóa token.", "token-khoa-pin"));
                else
                    checks.Add(Check("token.present", 1, "ok", "Token hoạt động, mã PIN không bị khóa", who));
            }
        }

        private void AddTokenManagerCheck(List<DiagnosticCheck> checks)
        {
            // The inventory is searched with the catalog's TokenManagers patterns. At most five
            // hits are listed, and a version is appended only when it is non-empty.
            var found = _inventory.Find(_catalog.Value.TokenManagers);
            checks.Add(found.Count > 0
                ? Check("token.manager", 1, "ok", "Đã cài phần mềm quản lý token",
                    string.Join("; ", found.Take(5).Select(s => s.Name + (s.Version != "" ? " " + s.Version : ""))))
                : Check("token.manager", 1, "warn", "Chưa thấy phần mềm quản lý token (Token Manager) của nhà cung cấp nào",
                    "Token Manager cài driver và nạp chứng thư từ token vào Windows.",
                    "Cài Token Manager/driver của nhà cung cấp chứng thư (thường có sẵn trong ổ CD ảo của token hoặc trang web nhà cung cấp).",
                    "token-khong-nhan"));
        }

        // ── Lớp 2: cầu nối Windows ↔ token ────────────────────────────

        private static void AddBridgeChecks(List<DiagnosticCheck> checks, X509Certificate2 cert, List<TkCert> p11Certs)
        {
            // The provider name decides the path. Empty means the store entry has no key link,
            // which is a fail, and the method stops. Remote or non-hardware providers get one ok
            // entry and also stop. Only a hardware provider continues to token matching and the
            // duplicate-subject scan.
            var provider = KeyProviderInfo.GetProviderName(cert);
            if (string.IsNullOrEmpty(provider))
            {
                checks.Add(Check("bridge.provider", 2, "fail", "Chứng thư trong Windows không gắn với khóa bí mật",
                    "Không có thông tin driver của khóa (CSP/KSP), nên phần mềm không ký được bằng chứng thư này.",
                    "Cắm token chứa chứng thư: MiriVo tự nạp lại chứng thư vào Windows (hoặc bấm \"Nạp vào Windows\" trong Chẩn đoán Token).",
                    "khong-tim-thay-chung-thu", new DiagnosticAction { Type = "openTokenDiag", Label = "Mở Chẩn đoán Token" }));
                return;
            }
            if (KeyProviderInfo.IsRemoteProvider(provider))
            {
                checks.Add(Check("bridge.provider", 2, "ok",
                    "Chứng thư ký từ xa: khóa bí mật nằm trên máy chủ của nhà cung cấp, không dùng token",
                    "Driver (CSP/KSP): " + provider));
                return;
            }
            if (!KeyProviderInfo.IsHardwareProvider(provider))
            {
                checks.Add(Check("bridge.provider", 2, "ok",
                    "Chứng thư mềm: khóa bí mật lưu trên máy (nhập từ file .pfx/.p12), không dùng token",
                    "Driver (CSP/KSP): " + provider));
                return;
            }
            checks.Add(Check("bridge.provider", 2, "ok",
                "Chứng thư đã được nạp vào Windows, khóa nằm trên token",
                "Driver (CSP/KSP): " + provider));

            // Each PKCS#11 certificate is decoded from its raw bytes and compared by thumbprint
            // ignoring case. A certificate that fails to decode counts as no match instead of
            // aborting the search.
            var match = p11Certs.FirstOrDefault(tc =>
            {
                try { return string.Equals(new X509Certificate2(tc.cert).Thumbprint, cert.Thumbprint, StringComparison.OrdinalIgnoreCase); }
                catch { return false; }
            });
            // There are three outcomes: found on the plugged token, which is ok; the token holds
            // only other certificates, which is a warn; or no token certificates were read, which
            // adds nothing because layer 1 already reported it.
            if (match != null)
            {
                checks.Add(Check("bridge.match", 2, "ok", "Chứng thư có trên token đang cắm",
                    $"Token {match.tkInfo?.Label?.Trim()} (serial {match.tkInfo?.SerialNumber?.Trim()})"));
            }
            else if (p11Certs.Count > 0)
            {
                checks.Add(Check("bridge.match", 2, "warn", "Chứng thư đã chọn không có trên token đang cắm",
                    "Token đang cắm chứa chứng thư khác. Chứng thư này có thể thuộc token khác, hoặc là bản cũ còn sót trong Windows (khi ký sẽ báo lỗi \"The keyset is not defined\").",
                    "Cắm đúng token của chứng thư này. Nếu đây là chứng thư cũ còn sót: gỡ nó ở mục \"Token → Windows\" trong Chẩn đoán Token.",
                    "khong-tim-thay-chung-thu", new DiagnosticAction { Type = "openTokenDiag", Label = "Mở Chẩn đoán Token" }));
            }

            // Trùng tên người ký → phần mềm dễ tự chọn nhầm.
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // Duplicates are store certificates with the same full subject string but a different
            // thumbprint, whether or not they have a private key. Each one is listed with its
            // expiry date, and expired ones are marked.
            var dups = store.Certificates.Where(c =>
                c.Subject == cert.Subject && c.Thumbprint != cert.Thumbprint).ToList();
            if (dups.Count > 0)
            {
                checks.Add(Check("bridge.duplicates", 2, "warn",
                    $"Có thêm {dups.Count} chứng thư cùng tên người ký trong Windows",
                    string.Join("; ", dups.Select(c => $"hết hạn {c.NotAfter:dd/MM/yyyy}{(DateTime.Now > c.NotAfter ? " (đã hết hạn)" : "")}")),
                    "Phần mềm có thể tự chọn nhầm chứng thư cũ. Xóa các chứng thư cũ/hết hạn trong certmgr.msc > Personal > Certificates.",
                    "khong-tim-thay-chung-thu"));
            }
        }

        // ── Lớp 2 bổ sung: thẻ có ở Windows nhưng token không mở được khóa ──

        /// <summary>
        /// Kiểm tra qua driver Windows: loại token đang cắm có được nhận diện không,
        /// Windows có mở được khóa của chứng thư đã chọn trên token đang cắm không,
        /// hay token chứa khóa của chứng thư này đang không cắm vào máy.
        /// </summary>
        private static async Task AddWindowsDriverChecksAsync(List<DiagnosticCheck> checks, X509Certificate2 cert)
        {
            // Nothing is added off Windows or for non-hardware or remote providers, so this step
            // only ever concerns token-backed keys.
            var provider = KeyProviderInfo.GetProviderName(cert);
            if (!OperatingSystem.IsWindows() || !KeyProviderInfo.IsHardwareProvider(provider)
                || KeyProviderInfo.IsRemoteProvider(provider)) return;

            // Dò driver Windows qua probe cô lập.
            var (disco, err) = await IsolatedTokenProbe.DiscoverTokenStoreAsync();
            // A null discovery result gives a single warn carrying the probe's error text, and
            // every later step is skipped.
            if (disco == null)
            {
                checks.Add(Check("bridge.windows", 2, "warn", "Không đọc được token qua driver Windows", err,
                    "Rút token ra, cắm lại rồi chạy lại kiểm tra.", "token-khong-nhan"));
                return;
            }

            // A single action instance is reused by both fail entries below.
            var fix = new DiagnosticAction { Type = "openTokenDiag", Label = "Mở Chẩn đoán Token" };

            // Loại thẻ Windows không nhận diện (không có minidriver đăng ký cho ATR)
            foreach (var r in disco.Readers.Where(r => r.CardNames.Count == 0))
                checks.Add(Check("bridge.cardtype", 2, "warn",
                    "Windows chưa nhận ra loại token đang cắm",
                    $"Đầu đọc {r.Reader}, ATR {r.Atr}: chưa có driver Windows (CSP/minidriver) đăng ký cho token này.",
                    "Cài Token Manager/driver Windows của nhà cung cấp token, rồi cắm lại token.",
                    "token-khong-nhan"));

            // Đối chiếu thẻ đang cắm với khóa mà chứng thư đã chọn trỏ tới
            var key = disco.Keys.FirstOrDefault(k =>
                string.Equals(k.Thumbprint, cert.Thumbprint, StringComparison.OrdinalIgnoreCase));
            // A key matching the thumbprint settles the question: StoreState "ok" is a pass, and
            // any other state is a fail showing the store error next to the correct provider and
            // container. The method then returns, so the orphan branch is reached only when no key
            // matches.
            if (key != null)
            {
                checks.Add(key.StoreState == "ok"
                    ? Check("bridge.keyopen", 2, "ok", "Windows mở được khóa của chứng thư trên token đang cắm",
                        "Driver " + key.Provider + ", container " + key.Container)
                    : Check("bridge.keyopen", 2, "fail", "Chứng thư trong Windows gắn sai khóa trên token",
                        $"Driver Windows không mở được khóa đang gắn ({key.StoreError}); khóa đúng: {key.Provider}, container {key.Container}.",
                        "Bấm \"Sửa liên kết\" ở mục \"Token → Windows\" trong Chẩn đoán Token.",
                        "khong-tim-thay-chung-thu", fix));
                return;
            }

            // Không có khóa khớp: chứng thư này thuộc thẻ nào
            if (disco.Orphans.Any(o => string.Equals(o.Thumbprint, cert.Thumbprint, StringComparison.OrdinalIgnoreCase)))
            {
                // Here the certificate is listed among the orphans. Errors from every reader are
                // flattened into the detail to hint that some token is plugged in but unreadable.
                // If the thumbprint is in neither keys nor orphans, the method adds nothing.
                var openReaders = disco.Readers.SelectMany(r => r.Errors).ToList();
                checks.Add(Check("bridge.keyopen", 2, "fail", "Token chứa khóa của chứng thư này đang không cắm vào máy",
                    "Windows vẫn giữ chứng thư sau khi rút token, nhưng khóa bí mật nằm trên token nên ký sẽ báo lỗi."
                    + (openReaders.Count > 0 ? " Token đang cắm không đọc được qua driver Windows: " + string.Join("; ", openReaders) : ""),
                    "Cắm đúng token của chứng thư này. Nếu là chứng thư cũ không dùng nữa: gỡ nó ở mục \"Token → Windows\" trong Chẩn đoán Token.",
                    "khong-tim-thay-chung-thu", fix));
            }
        }

        // ── Lớp 3: chứng thư ──────────────────────────────────────────

        private static void AddCertificateChecks(List<DiagnosticCheck> checks, X509Certificate2 cert)
        {
            // Validity uses local time and checks in order: not yet valid, expired, at most 30
            // days left, otherwise ok. For example, with NotAfter 20.5 days away, TotalDays is
            // 20.5, which is at most 30, so it warns and the title truncates to 20 days; exactly
            // 30.0 days also warns.
            var now = DateTime.Now;
            if (now < cert.NotBefore)
                checks.Add(Check("cert.validity", 3, "fail", "Chứng thư chưa đến ngày hiệu lực",
                    $"Hiệu lực từ {cert.NotBefore:dd/MM/yyyy HH:mm}",
                    "Kiểm tra lại ngày giờ của máy tính; nếu giờ đúng thì chờ đến ngày hiệu lực.", "chung-thu-het-han"));
            else if (now > cert.NotAfter)
                checks.Add(Check("cert.validity", 3, "fail", "Chứng thư đã hết hạn",
                    $"Hết hạn ngày {cert.NotAfter:dd/MM/yyyy}",
                    "Liên hệ nhà cung cấp để gia hạn chứng thư, sau đó cập nhật chứng thư mới cho phần mềm/cơ quan (thuế, hải quan, BHXH).",
                    "chung-thu-het-han"));
            else if ((cert.NotAfter - now).TotalDays <= 30)
                checks.Add(Check("cert.validity", 3, "warn", $"Chứng thư sắp hết hạn (còn {(int)(cert.NotAfter - now).TotalDays} ngày)",
                    $"Hết hạn ngày {cert.NotAfter:dd/MM/yyyy}", "Gia hạn sớm để không gián đoạn ký số.", "chung-thu-het-han"));
            else
                checks.Add(Check("cert.validity", 3, "ok", "Chứng thư còn hiệu lực", $"Đến ngày {cert.NotAfter:dd/MM/yyyy}"));

            // Key usage
            var ku = cert.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
            // A missing Key Usage extension counts as allowed and gives an ok entry with no
            // detail. A present extension fails only when neither NonRepudiation nor
            // DigitalSignature is set; for example, KeyEncipherment alone fails.
            if (ku != null && (ku.KeyUsages & (X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature)) == 0)
                checks.Add(Check("cert.keyusage", 3, "fail", "Chứng thư không được phép dùng để ký số",
                    "Key Usage: " + ku.KeyUsages,
                    "Chọn chứng thư ký số khác hoặc liên hệ nhà cung cấp.", "tong-quan"));
            else
                checks.Add(Check("cert.keyusage", 3, "ok", "Chứng thư được phép ký số",
                    ku != null ? "Key Usage: " + ku.KeyUsages : null));

            // Chain (không OCSP ở bước này — OCSP làm check riêng)
            using var chain = new X509Chain();
            // Revocation is off here because AddRevocationCheckAsync reports it separately. The
            // retrieval timeout caps time spent fetching missing issuer certificates during Build.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(5);
            var chainOk = chain.Build(cert);
            // Chain element subject names are joined from leaf towards root for the detail text.
            var chainInfo = string.Join(" → ", chain.ChainElements.Cast<X509ChainElement>()
                .Select(e => e.Certificate.GetNameInfo(X509NameType.SimpleName, false)));
            // NotTimeValid is excluded because validity dates are already reported as
            // cert.validity. An expired certificate with an otherwise complete chain therefore
            // still gets a chain ok.
            var chainIssues = chain.ChainStatus
                .Where(s => s.Status != X509ChainStatusFlags.NotTimeValid
                            && s.Status != X509ChainStatusFlags.NoError)
                .ToList();
            // A failed Build whose only statuses were filtered out still counts as ok.
            if (chainOk || chainIssues.Count == 0)
            {
                checks.Add(Check("cert.chain", 3, "ok", "Chuỗi chứng thực đầy đủ và tin cậy", chainInfo));
            }
            else
            {
                // UntrustedRoot or PartialChain means a CA certificate is missing on the machine,
                // which is a fail. Any other remaining status is only a warning. Both cases offer
                // the chain-fix action, and duplicate status texts are merged.
                var missingCa = chainIssues.Any(s => s.Status is X509ChainStatusFlags.UntrustedRoot
                                                          or X509ChainStatusFlags.PartialChain);
                checks.Add(Check("cert.chain", 3, missingCa ? "fail" : "warn",
                    missingCa ? "Thiếu chứng thư CA trung gian hoặc gốc (Root CA) trên máy" : "Chuỗi chứng thực có cảnh báo",
                    chainInfo + " | " + string.Join("; ", chainIssues.Select(s => s.StatusInformation.Trim()).Distinct()),
                    "Dùng chức năng \"Sửa chain chứng thư\" để tự tải và cài CA còn thiếu.",
                    "thieu-chung-thu-ca", new DiagnosticAction { Type = "openChainFix", Label = "Sửa chain chứng thư" }));
            }

            // Nhiều CA trung gian trùng subject trong Intermediate store
            var issuerSubject = cert.Issuer;
            // Thumbprints come from the intermediate stores of both the current user and the local
            // machine, matching subjects equal to the certificate's issuer. The set removes the
            // same CA found in both stores, and errors opening either store are ignored. For
            // example, one CA present in both stores gives a count of 1 and no warning; an old and
            // a renewed CA with the same name give 2 and a warning.
            var caMatches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var loc in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            {
                try
                {
                    using var s = new X509Store(StoreName.CertificateAuthority, loc);
                    s.Open(OpenFlags.ReadOnly);
                    foreach (var c in s.Certificates.Where(c => c.Subject == issuerSubject))
                        caMatches.Add(c.Thumbprint);
                }
                catch { }
            }
            if (caMatches.Count > 1)
                checks.Add(Check("cert.intermediates", 3, "warn",
                    $"Máy có {caMatches.Count} phiên bản CA trung gian cùng tên \"{cert.GetNameInfo(X509NameType.SimpleName, true)}\"",
                    "Một số plugin (ví dụ Kho bạc) chọn nhầm phiên bản CA và báo lỗi OCSP / không xác định được trạng thái chứng thư.",
                    "Trong certmgr.msc > Intermediate Certification Authorities, chỉ giữ phiên bản CA đã cấp chứng thư của bạn.",
                    "kho-bac"));
        }

        private static async Task AddRevocationCheckAsync(List<DiagnosticCheck> checks, X509Certificate2 cert)
        {
            // Expired certificates skip revocation entirely, because layer 3 already fails them on
            // validity.
            if (DateTime.Now > cert.NotAfter)
            {
                checks.Add(Check("cert.revocation", 3, "skip", "Bỏ qua kiểm tra thu hồi", "Chứng thư đã hết hạn."));
                return;
            }
            // Tìm issuer từ chain offline
            X509Certificate2? issuer = null;
            // The issuer is taken as the second chain element of an offline build. One element, as
            // with a self-signed or unresolved issuer, leaves issuer null and produces the warn
            // below.
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(5);
                chain.Build(cert);
                if (chain.ChainElements.Count >= 2) issuer = chain.ChainElements[1].Certificate;
            }
            if (issuer == null)
            {
                checks.Add(Check("cert.revocation", 3, "warn", "Không kiểm tra được trạng thái thu hồi",
                    "Không xác định được CA phát hành (thiếu chứng thư CA).", "Sửa chain chứng thư trước.",
                    "thieu-chung-thu-ca", new DiagnosticAction { Type = "openChainFix", Label = "Sửa chain chứng thư" }));
                return;
            }

            // OCSP is tried first. REVOKED is a fail and GOOD is an ok showing the responder URL;
            // any other status falls through to CRL, and both messages are kept for the final
            // text.
            var ocsp = await SafeRevocationClient.CheckOcspAsync(cert, issuer);
            if (ocsp.Status == "REVOKED")
            {
                checks.Add(Check("cert.revocation", 3, "fail", "Chứng thư đã bị thu hồi", ocsp.Message,
                    "Liên hệ nhà cung cấp chứng thư để được cấp chứng thư mới.", "chung-thu-het-han"));
                return;
            }
            if (ocsp.Status == "GOOD")
            {
                checks.Add(Check("cert.revocation", 3, "ok", "Chứng thư không bị thu hồi (OCSP)", ocsp.SourceUrl));
                return;
            }
            // OCSP không kiểm tra được → thử CRL
            var crl = await SafeRevocationClient.CheckCrlAsync(cert, issuer);
            // CRL gets the same three-way split. Only when neither OCSP nor CRL gives an answer
            // does the check warn and point at network reachability.
            if (crl.Status == "REVOKED")
                checks.Add(Check("cert.revocation", 3, "fail", "Chứng thư đã bị thu hồi (CRL)", crl.Message,
                    "Liên hệ nhà cung cấp chứng thư để được cấp chứng thư mới.", "chung-thu-het-han"));
            else if (crl.Status == "GOOD")
                checks.Add(Check("cert.revocation", 3, "ok", "Chứng thư không bị thu hồi (CRL)", "OCSP: " + ocsp.Message));
            else
                checks.Add(Check("cert.revocation", 3, "warn", "Không kiểm tra được trạng thái thu hồi của chứng thư",
                    "OCSP: " + ocsp.Message + " | CRL: " + crl.Message,
                    "Kiểm tra kết nối Internet/proxy/tường lửa tới máy chủ OCSP/CRL của nhà cung cấp. Nhiều cổng dịch vụ công từ chối chữ ký khi không kiểm tra được trạng thái.",
                    "mang-moi-truong"));
        }

        // ── Lớp 4: yêu cầu phần mềm đích ──────────────────────────────

        private void AddRequirementCheck(List<DiagnosticCheck> checks, ProfileRequirement r)
        {
            // Any severity other than exactly "warn", including empty or unknown values, is
            // treated as a fail.
            var sev = r.Severity == "warn" ? "warn" : "fail";
            // The download action exists only when the requirement carries a DownloadUrl, so
            // entries without one show no button.
            DiagnosticAction? dl() => string.IsNullOrEmpty(r.DownloadUrl) ? null
                : new DiagnosticAction { Type = "openUrl", Label = "Mở trang tải", Url = r.DownloadUrl };

            // The requirement type selects the probe. Unknown types become info items that show
            // the title and fix text as manual steps.
            switch (r.Type)
            {
                case "software":
                {
                    var found = _inventory.Find(r.Match);
                    if (found.Count == 0)
                    {
                        checks.Add(Check("sw.software", 4, sev, "Chưa cài: " + r.Title, fix: r.Fix, guideId: r.GuideId, action: dl()));
                        break;
                    }
                    // The detail lists at most four matches, adding version and install location
                    // only when they are non-empty.
                    var detail = string.Join("; ", found.Take(4).Select(s => s.Name + (s.Version != "" ? " " + s.Version : "") + (s.Location != "" ? " (" + s.Location + ")" : "")));
                    // The outdated branch needs at least one match with a version, and every match
                    // must be either unversioned or below MinVersion. For example, with MinVersion
                    // 2.0: 1.5 plus an unversioned match is outdated; 1.5 plus 2.1 is ok; only
                    // unversioned matches is ok, because nothing can be compared.
                    if (!string.IsNullOrEmpty(r.MinVersion) && found.All(s => s.Version == "" || SoftwareInventoryService.CompareVersions(s.Version, r.MinVersion) < 0) &&
                        found.Any(s => s.Version != ""))
                    {
                        checks.Add(Check("sw.software", 4, sev, $"Phiên bản cũ: {r.Title} (cần từ {r.MinVersion})",
                            detail, r.Fix, r.GuideId, dl()));
                    }
                    else
                        checks.Add(Check("sw.software", 4, "ok", "Đã cài: " + r.Title, detail));
                    break;
                }
                case "java":
                {
                    // Any of the listed runtime name patterns counts as installed. Names
                    // containing "Auto Updater" are removed so an updater alone does not count,
                    // and up to three names are shown.
                    var java = _inventory.Find(new[] { "Java", "OpenJDK", "Temurin", "Zulu", "Corretto" })
                        .Where(s => !s.Name.Contains("Auto Updater", StringComparison.OrdinalIgnoreCase)).ToList();
                    checks.Add(java.Count > 0
                        ? Check("sw.java", 4, "ok", "Đã cài Java", string.Join("; ", java.Take(3).Select(s => s.Name)))
                        : Check("sw.java", 4, sev, "Chưa cài Java", null, r.Fix, r.GuideId, dl()));
                    break;
                }
                case "dotnetfx48":
                {
                    // A Release value of 0 means it was not found and gives the "not found"
                    // detail; any other value below the threshold is shown as-is.
                    var rel = ReadDotNetFxRelease(); // 528040 = 4.8
                    checks.Add(rel >= 528040
                        ? Check("sw.dotnet", 4, "ok", ".NET Framework 4.8 trở lên đã có", "Release " + rel)
                        : Check("sw.dotnet", 4, sev, "Thiếu .NET Framework 4.8", rel > 0 ? "Release " + rel : "Không tìm thấy .NET Framework 4.x", r.Fix, r.GuideId, dl()));
                    break;
                }
                case "browserLna":
                    AddBrowserLnaCheck(checks, r);
                    break;
                case "adobeWinIntegration":
                    AddAdobeWinIntegrationCheck(checks, r);
                    break;
                default:
                    checks.Add(Check("sw.manual", 4, "info", r.Title, fix: r.Fix, guideId: r.GuideId));
                    break;
            }
        }

        /// <summary>
        /// Reads the 64-bit registry view. Non-Windows, a missing key, a non-integer value or any
        /// exception all return 0.
        /// </summary>
        private static int ReadDotNetFxRelease()
        {
            if (!OperatingSystem.IsWindows()) return 0;
            try
            {
                using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
                return k?.GetValue("Release") is int v ? v : 0;
            }
            catch { return 0; }
        }

        /// <summary>Chrome/Edge: cờ "Local Network Access Checks" có thể chặn localhost → plugin ký số.</summary>
        private static void AddBrowserLnaCheck(List<DiagnosticCheck> checks, ProfileRequirement r)
        {
            // Each browser's Local State file is looked up under the user's local application
            // data. Browsers whose file is absent are skipped, not counted.
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var browsers = new[]
            {
                ("Google Chrome", @"Google\Chrome\User Data\Local State"),
                ("Microsoft Edge", @"Microsoft\Edge\User Data\Local State"),
                ("Cốc Cốc", @"CocCoc\Browser\User Data\Local State"),
                ("Brave", @"BraveSoftware\Brave-Browser\User Data\Local State"),
            };
            var noFlag = new List<string>();
            var hasFlag = new List<string>();
            foreach (var (name, rel) in browsers)
            {
                var path = Path.Combine(local, rel);
                if (!File.Exists(path)) continue;
                try
                {
                    // The file is opened with shared read, write and delete access so it can be
                    // read while the browser holds it open.
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var doc = JsonDocument.Parse(fs);
                    string? labs = null;
                    // The flag counts as changed when browser.enabled_labs_experiments is an array
                    // containing an entry that starts with local-network-access-check, ignoring
                    // case. The first such entry is recorded with its suffix.
                    if (doc.RootElement.TryGetProperty("browser", out var browser)
                        && browser.TryGetProperty("enabled_labs_experiments", out var labsEl)
                        && labsEl.ValueKind == JsonValueKind.Array)
                    {
                        labs = labsEl.EnumerateArray().Select(e => e.GetString())
                            .FirstOrDefault(s => s != null && s.StartsWith("local-network-access-check", StringComparison.OrdinalIgnoreCase));
                    }
                    // Files that parse but lack the flag, and files that fail to read or parse,
                    // both count as default. The unreadable ones are marked in the name.
                    if (labs == null) noFlag.Add(name); else hasFlag.Add(name + " (" + labs + ")");
                }
                catch { noFlag.Add(name + " (không đọc được cấu hình)"); }
            }
            // The cases are: no browser found, which is info; any browser still at default, which
            // warns or fails; all found browsers changed, which is ok. Here only a severity of
            // exactly "fail" fails, unlike AddRequirementCheck where anything but "warn" fails.
            if (noFlag.Count == 0 && hasFlag.Count == 0)
                checks.Add(Check("sw.browser", 4, "info", r.Title,
                    "Không tìm thấy Chrome/Edge/Cốc Cốc/Brave trên máy."));
            else if (noFlag.Count > 0)
                checks.Add(Check("sw.browser", 4, r.Severity == "fail" ? "fail" : "warn",
                    "Trình duyệt đang để mặc định \"Local Network Access Checks\" (có thể chặn plugin ký số)",
                    "Mặc định: " + string.Join(", ", noFlag) + (hasFlag.Count > 0 ? " | Đã chỉnh: " + string.Join(", ", hasFlag) : ""),
                    r.Fix + " Chỉ cần làm khi trang web báo \"Chưa cài đặt hoặc bật Plugin chữ ký số\" dù plugin đã chạy.", r.GuideId));
            else
                checks.Add(Check("sw.browser", 4, "ok", "Đã chỉnh cờ Local Network Access trên trình duyệt", string.Join(", ", hasFlag)));
        }

        /// <summary>Adobe dùng kho tin cậy riêng → chứng thư gốc trong kho Windows cần được bật tin cậy.</summary>
        private void AddAdobeWinIntegrationCheck(List<DiagnosticCheck> checks, ProfileRequirement r)
        {
            // Nothing is added off Windows. Without an installed match, a skip entry is added and
            // the registry is not read.
            if (!OperatingSystem.IsWindows()) return;
            var inst = _inventory.Find(new[] { "Adobe Acrobat", "Acrobat Reader" });
            if (inst.Count == 0) { checks.Add(Check("sw.adobe-trust", 4, "skip", r.Title, "Chưa cài Adobe Acrobat/Reader.")); return; }
            var foundVal = new List<string>();
            // Both product names are checked under the current user's key. The first non-zero
            // integer value gives ok and returns. Zero values are collected for the detail;
            // missing or non-integer values are skipped.
            foreach (var prod in new[] { "Acrobat Reader", "Adobe Acrobat" })
            {
                try
                {
                    using var k = Registry.CurrentUser.OpenSubKey(@"Software\Adobe\" + prod + @"\DC\Security\cASPKI\cMSCAPI_DirectoryProvider");
                    if (k?.GetValue("iMSStoreTrusted") is int v)
                    {
                        foundVal.Add($"{prod}: iMSStoreTrusted=0x{v:X}");
                        if (v != 0) { checks.Add(Check("sw.adobe-trust", 4, "ok", "Adobe đã tin cậy chứng thư gốc trong kho Windows", $"{prod}: iMSStoreTrusted=0x{v:X}")); return; }
                    }
                }
                catch { }
            }
            checks.Add(Check("sw.adobe-trust", 4, r.Severity == "fail" ? "fail" : "warn",
                "Adobe chưa bật tin cậy chứng thư gốc trong kho Windows (Windows Integration)",
                foundVal.Count > 0 ? string.Join("; ", foundVal) : "Chưa cấu hình (giá trị mặc định).",
                r.Fix, r.GuideId));
        }

        // ── Lớp 5: môi trường ─────────────────────────────────────────

        private static async Task AddClockCheckAsync(List<DiagnosticCheck> checks)
        {
            // Reference servers are tried in order with HEAD requests. The first response carrying
            // a Date header decides the result. A missing header or any exception moves on to the
            // next server.
            foreach (var url in new[] { "https://api.mirivo.example", "https://www.google.com" })
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Head, url);
                    using var resp = await Http.SendAsync(req);
                    if (resp.Headers.Date is not { } date) continue;
                    // Drift is local UTC minus the server's Date, and more than 5 minutes either
                    // way fails. For example, server 10:00:00 and local 10:07:30 give 7.5 minutes,
                    // which fails with the title showing 7 minutes. The header only has one-second
                    // resolution, so small drifts read as a few seconds.
                    var drift = DateTimeOffset.UtcNow - date.ToUniversalTime();
                    if (Math.Abs(drift.TotalMinutes) > 5)
                    {
                        checks.Add(Check("env.clock", 5, "fail",
                            $"Giờ hệ thống lệch {Math.Abs((int)drift.TotalMinutes)} phút so với giờ chuẩn",
                            $"Giờ máy: {DateTime.Now:dd/MM/yyyy HH:mm:ss}, giờ máy chủ: {date.ToLocalTime():dd/MM/yyyy HH:mm:ss}",
                            "Vào Settings > Time & language, bật \"Set time automatically\" và bấm \"Sync now\". Giờ sai khiến chứng thư bị coi là hết hạn/chưa hiệu lực.",
                            "mang-moi-truong"));
                        return;
                    }
                    checks.Add(Check("env.clock", 5, "ok", "Giờ hệ thống chính xác", $"Lệch {Math.Abs(drift.TotalSeconds):0} giây"));
                    return;
                }
                catch { /* thử URL tiếp theo */ }
            }
            // This is reached only when no server returned a Date header, so it also signals a
            // probable Internet problem.
            checks.Add(Check("env.clock", 5, "warn", "Không kiểm tra được giờ hệ thống và kết nối Internet",
                "Không kết nối được máy chủ tham chiếu.", "Kiểm tra kết nối Internet, proxy hoặc tường lửa.", "mang-moi-truong"));
        }

        private static async Task AddEndpointCheckAsync(List<DiagnosticCheck> checks, string url)
        {
            try
            {
                // Any HTTP status, including 4xx and 5xx, counts as reachable, and the status code
                // is only shown. Only exceptions such as DNS, TLS or timeout errors warn.
                // ResponseHeadersRead avoids downloading the body.
                using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                checks.Add(Check("env.endpoint", 5, "ok", "Kết nối được " + new Uri(url).Host, "HTTP " + (int)resp.StatusCode));
            }
            catch (Exception ex)
            {
                checks.Add(Check("env.endpoint", 5, "warn", "Không kết nối được " + new Uri(url).Host,
                    ex.GetBaseException().Message,
                    "Kiểm tra Internet, proxy, tường lửa/phần mềm diệt virus; thử mở địa chỉ này bằng trình duyệt.", "mang-moi-truong"));
            }
        }

        // ── Verdict: fail lớp thấp nhất thắng ─────────────────────────

        private static readonly string[] VerdictKeys = { "", "token", "bridge", "certificate", "software", "environment" };

        /// <summary>
        /// VerdictKeys is indexed by layer 1 to 5; index 0 is an unused placeholder. Wording
        /// switches between soft-key and token phrasing based on the chosen certificate.
        /// </summary>
        private static void ComputeVerdict(SoftwareCheckResponse resp, SoftwareProfile profile)
        {
            var softKey = resp.Certificate != null && !resp.Certificate.Hardware;
            var objectWord = softKey ? "Chứng thư mềm và khóa bí mật" : "Token và chứng thư";
            var objectShort = softKey ? "chứng thư/khóa bí mật" : "token/chứng thư";
            // The fail layers are collected from the checks. A failed test sign that carries a
            // positive layer is added to them as one more fail.
            var fails = resp.Checks.Where(c => c.Status == "fail").Select(c => c.Layer).ToList();
            // Ký thử thất bại có phân lớp → tính như một lỗi ở lớp đó.
            var tokenSigning = resp.TestSign;
            if (tokenSigning.Performed && !tokenSigning.Success && tokenSigning.Layer > 0)
                fails.Add(tokenSigning.Layer);
            if (fails.Count > 0)
            {
                // The lowest failing layer wins. For example, fails at layers 3, 4 and 4 give the
                // verdict "certificate", with the two layer-4 fails reported as remaining.
                var layer = fails.Min();
                resp.Verdict = VerdictKeys[layer];
                resp.VerdictTitle = layer switch
                {
                    1 => "Lỗi do token / đầu đọc / driver",
                    2 => "Lỗi do token chưa được nạp đúng vào Windows (driver / Token Manager)",
                    3 => "Lỗi do chứng thư số",
                    4 => "Lỗi do cài đặt / cấu hình phần mềm " + profile.Name,
                    _ => "Lỗi do mạng / môi trường máy tính"
                };
                var details = resp.Checks.Where(c => c.Status == "fail" && c.Layer == layer).Select(c => c.Title).ToList();
                // A failed test sign at the winning layer is put first, so it is always among the
                // three titles kept in the detail.
                if (tokenSigning.Performed && !tokenSigning.Success && tokenSigning.Layer == layer)
                    details.Insert(0, "Ký thử thất bại: " + tokenSigning.Explanation);
                resp.VerdictDetail = string.Join(" · ", details.Take(3));
                // This count of remaining failures covers checks only; a test-sign failure in a
                // later layer is not included.
                var laterFails = resp.Checks.Count(c => c.Status == "fail" && c.Layer > layer);
                if (laterFails > 0)
                    resp.VerdictDetail += $" (sau khi khắc phục, còn {laterFails} lỗi khác ở các nhóm bên dưới)";
            }
            else
            {
                // With no fail anywhere, only layer 4 and 5 warnings matter: they switch the
                // verdict to "software". Warnings in layers 1 to 3 do not affect it.
                var envWarned = resp.Checks.Any(c => c.Status == "warn" && c.Layer >= 4);
                // A successful test sign rules out the key and token side. Otherwise the detail
                // says the test sign was incomplete, or asks the user to run one.
                if (tokenSigning.Performed && tokenSigning.Success)
                {
                    resp.Verdict = envWarned ? "software" : "none";
                    resp.VerdictTitle = envWarned
                        ? objectWord + " hoạt động tốt. Cần kiểm tra cấu hình phần mềm " + profile.Name
                        : objectWord + " hoạt động tốt, chưa phát hiện lỗi cấu hình";
                    resp.VerdictDetail = envWarned
                        ? "Ký thử thành công nên lỗi không nằm ở " + objectShort + ". Xem các cảnh báo ở nhóm Phần mềm/Môi trường."
                        : "Ký thử thành công. Nếu phần mềm vẫn báo lỗi, làm theo các mục hướng dẫn thủ công bên dưới hoặc gửi báo cáo cho bộ phận hỗ trợ.";
                }
                else
                {
                    resp.Verdict = envWarned ? "software" : "none";
                    resp.VerdictTitle = envWarned ? "Có cảnh báo ở cấu hình phần mềm / môi trường" : "Chưa phát hiện lỗi";
                    resp.VerdictDetail = tokenSigning.Performed
                        ? "Ký thử chưa hoàn tất (" + tokenSigning.Explanation + "). Chạy lại và nhập PIN để có kết luận chắc chắn."
                        : "Chưa ký thử nên chưa khẳng định được " + (softKey ? "khóa bí mật" : "token") + " ký được. Bật \"Ký thử\" để có kết luận chắc chắn.";
                }
            }
        }

        // ── Helpers ───────────────────────────────────────────────────

        private static DiagnosticCheck Check(string id, int layer, string status, string title,
            string? detail = null, string? fix = null, string? guideId = null, DiagnosticAction? action = null)
            => new() { Id = id, Layer = layer, Status = status, Title = title, Detail = detail, Fix = fix, GuideId = guideId, Action = action };

        /// <summary>
        /// Logs the full exception, then records a warn under the caller's id and layer so the
        /// failed step still appears in the results.
        /// </summary>
        private static void Guard(List<DiagnosticCheck> checks, string id, int layer, Action body)
        {
            try { body(); }
            catch (Exception ex)
            {
                LogFactory.Error("SoftwareDiagnostic " + id + ": " + ex);
                checks.Add(Check(id, layer, "warn", "Không thực hiện được kiểm tra " + id, ex.Message));
            }
        }

        /// <summary>
        /// Same as Guard for async steps. Awaiting inside the try also catches exceptions thrown
        /// after the first await, not only the synchronous part.
        /// </summary>
        private static async Task GuardAsync(List<DiagnosticCheck> checks, string id, int layer, Func<Task> body)
        {
            try { await body(); }
            catch (Exception ex)
            {
                LogFactory.Error("SoftwareDiagnostic " + id + ": " + ex);
                checks.Add(Check(id, layer, "warn", "Không thực hiện được kiểm tra " + id, ex.Message));
            }
        }
    }
}
