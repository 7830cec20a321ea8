/*
 * Signs PDF files dropped into a monitored folder, and runs smart-card reader, PKCS#11 token and
 * certificate-store probes in child processes of this same executable. FileWatcherService creates
 * the folder if needed, signs any PDFs already there when auto mode is on, then hooks Created and
 * Changed events. Every new or rewritten PDF goes through the same ProcessSigning path, and a
 * shared set stops two overlapping runs on one path. IsolatedTokenProbe restarts the program with
 * a '--mirivo-probe' mode argument; RunWorker in the child does the work and prints a marker plus
 * JSON, which RunAsync parses or turns into an error string after a failure or timeout. A
 * single-slot semaphore runs gated probes one at a time, and a driver whose certificate scan timed
 * out is skipped for a cooldown.
 */
using MiriVo.Pki;
using ZalvaRia.Models;
using System.Diagnostics;

namespace ZalvaRia.Services // Khai báo namespace
{
    /// <summary>
    /// Work starts inside the constructor, and the initial scan runs synchronously there, so a
    /// folder full of PDFs delays construction until each one has been signed or has failed.
    /// </summary>
    public class FileWatcherService
    {
        private FileSystemWatcher _watcher;
        private string _monitorPath;
        /// <summary>
        /// Holds the paths being signed right now. It is guarded by locking the set itself, because
        /// watcher events arrive on thread-pool threads and can overlap each other and the initial
        /// scan.
        /// </summary>
        private readonly HashSet<string> _processingFiles = new HashSet<string>();

        public FileWatcherService(string path)
        {
            _monitorPath = path;
            StartService();
        }

        // --- KHỞI ĐỘNG & QUÉT BAN ĐẦU ---
        private void StartService()
        {
            LogFactory.Info($"[Watcher] [STEP 1] Starting service. Path: {_monitorPath}");

            // A failure here, such as an inaccessible path, is logged and swallowed, which leaves
            // the service with no watcher; the constructor still completes.
            try
            {
                if (!Directory.Exists(_monitorPath))
                {
                    Directory.CreateDirectory(_monitorPath);
                    LogFactory.Info($"[Watcher] [STEP 1.1] Directory created successfully.");
                }

                ScanExistingFiles();
                InitializeWatcher();
            }
            catch (Exception ex)
            {
                LogFactory.Info($"[Watcher] [ERR] StartService failed: {ex.Message}");
            }
        }

        private void ScanExistingFiles()
        {
            // Config is read fresh here and again in ProcessSigning, so auto mode can change
            // between the scan decision and each file.
            var config = Utils.GetConfigInfo();
            LogFactory.Info($"[Watcher] [STEP 2] Checking AutoMode: {config.AutoMode}");

            if (!config.AutoMode)
            {
                LogFactory.Info("[Watcher] [STEP 2.1] AutoMode is OFF. Skipping initial scan.");
                return;
            }

            try
            {
                // GetFiles without a SearchOption lists only the top folder, and the files found
                // are signed one after another on this thread.
                var files = Directory.GetFiles(_monitorPath, "*.pdf");
                LogFactory.Info($"[Watcher] [STEP 2.2] Found {files.Length} existing PDF(s) to process.");

                foreach (var filePath in files)
                {
                    ProcessSigning(filePath, "InitialScan");
                }
            }
            catch (Exception ex)
            {
                LogFactory.Info($"[Watcher] [ERR] ScanExistingFiles failed: {ex.Message}");
            }
        }

        // --- QUẢN LÝ WATCHER ---
        private void InitializeWatcher()
        {
            LogFactory.Info($"[Watcher] [STEP 3] Initializing FileSystemWatcher for {_monitorPath}");

            // IncludeSubdirectories keeps its default of false, so only the top folder is watched.
            // Watching FileName, Size, LastWrite and Attributes means one write can raise several
            // Changed events; the in-progress set in ProcessSigning absorbs repeats that arrive
            // during a run.
            _watcher = new FileSystemWatcher(_monitorPath, "*.pdf")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true,
                InternalBufferSize = 65536 // Tăng buffer để tránh mất sự kiện
            };

            // Handlers call ProcessSigning directly, so waiting for the file and signing it block
            // the event thread for the whole run.
            _watcher.Created += (s, e) => ProcessSigning(e.FullPath, "CreatedEvent");
            _watcher.Changed += (s, e) => ProcessSigning(e.FullPath, "ChangedEvent");
            LogFactory.Info($"[Watcher] [STEP 3.1] Real-time monitoring enabled.");
        }

        private void ProcessSigning(string filePath, string triggerSource)
        {
            // Claims the path atomically. A second call for the same path while one is running
            // returns at once and is not queued, so an event that arrives mid-signing is dropped
            // rather than replayed.
            lock (_processingFiles)
            {
                if (_processingFiles.Contains(filePath)) return;
                _processingFiles.Add(filePath);
            }

            try
            {
                LogFactory.Info($"[Watcher] [STEP 4] Processing: {Path.GetFileName(filePath)} | Source: {triggerSource}");

                var config = Utils.GetConfigInfo();
                // AutoMode is re-read on every event, so switching it off stops further signing
                // without recreating the watcher; this early return still passes through finally
                // and releases the path.
                if (!config.AutoMode) return;

                if (!WaitForFileReady(filePath))
                {
                    LogFactory.Info($"[Watcher] [STEP 4.1] File is busy or empty after retries: {Path.GetFileName(filePath)}");
                    return;
                }

                PdfAutoSigner.Sign(filePath, null, null);// Auto sign with config

                LogFactory.Info($"[Watcher] [STEP 5] Signed successfully: {Path.GetFileName(filePath)}");
            }
            catch (Exception ex)
            {
                LogFactory.Info($"[Watcher] [ERR] Process {Path.GetFileName(filePath)} failed: {ex.Message}");
            }
            finally
            {
                // Releasing the path in finally keeps a failed or skipped file from staying
                // blocked; once it is released, a later event for the same path starts a new run.
                lock (_processingFiles) _processingFiles.Remove(filePath);
            }
        }

        /// <summary>
        /// A file counts as ready once it can be opened read/write with no sharing, which throws
        /// IOException while another process still holds it, and its length is above zero. There
        /// are five attempts at most. Only a locked file sleeps 500 ms, so the worst case is about
        /// 2.5 s. A missing file returns false at once, and an empty file is checked again without
        /// a pause.
        /// </summary>
        private bool WaitForFileReady(string path)
        {
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    if (!File.Exists(path)) return false;
                    using (var fs = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        if (fs.Length > 0) return true;
                    }
                }
                catch (IOException)
                {
                    LogFactory.Info($"[Watcher] [STEP 4.1.Retry] File locked, retrying {i + 1}/5...");
                    Thread.Sleep(500);
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces the watcher instead of changing its Path. Events are disabled before Dispose so
        /// the old folder raises nothing new. StartService then creates the new folder if needed,
        /// signs its existing PDFs when auto mode is on and attaches a fresh watcher.
        /// </summary>
        public void UpdatePath(string newPath)
        {
            LogFactory.Info($"[Watcher] [UPDATE] Request to change path to: {newPath}");
            try
            {
                if (_watcher != null)
                {
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Dispose();
                    LogFactory.Info("[Watcher] [UPDATE] Old watcher disposed.");
                }
                _monitorPath = newPath;
                StartService();
                LogFactory.Info("[Watcher] [UPDATE] Service restarted with new path.");
            }
            catch (Exception ex)
            {
                LogFactory.Info($"[Watcher] [ERR] UpdatePath failed: {ex.Message}");
            }
        }

        private void MoveToSignedFolder(string filePath)
        {
            try
            {
                string signedDir = Path.Combine(_monitorPath, "Signed");
                if (!Directory.Exists(signedDir)) Directory.CreateDirectory(signedDir);

                string fileName = Path.GetFileName(filePath);
                string destinationPath = Path.Combine(signedDir, fileName);

                // Nếu file đích đã tồn tại, thêm timestamp để tránh lỗi
                if (File.Exists(destinationPath))
                {
                    string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                    destinationPath = Path.Combine(signedDir, $"{Path.GetFileNameWithoutExtension(fileName)}_{timestamp}.pdf");
                }

                File.Move(filePath, destinationPath);
                LogFactory.Info($"[Watcher] Moved to: {destinationPath}");
            }
            catch (Exception ex)
            {
                LogFactory.Info($"[Watcher] [ERR] MoveToSignedFolder failed: {ex.Message}");
            }
        }
    }
    /// <summary>
    /// Holds both sides of the probe protocol: the same executable acts as the worker when started
    /// with the probe flag, and results cross the process boundary only as the JSON text after
    /// Marker.
    /// </summary>
    public static class IsolatedTokenProbe
    {
        /// <summary>
        /// Time limits per child process: 6 s for the readers probe, 12 s for each driver probe.
        /// When a limit passes, the process tree is killed.
        /// </summary>
        private static readonly TimeSpan ReaderTimeout = TimeSpan.FromSeconds(6);
        private static readonly TimeSpan DriverTimeout = TimeSpan.FromSeconds(12);
        /// <summary>
        /// Has one permit, so ScanAsync, GetCertsAsync and the three store-bridge calls never
        /// overlap; GetStoreCertsAsync does not take it.
        /// </summary>
        private static readonly SemaphoreSlim TokenGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Prefix of the one stdout line the parent parses; anything else the child prints before
        /// it is ignored.
        /// </summary>
        private const string Marker = "MIRIVO_PROBE_JSON:";

        /// <summary>
        /// Result of the readers probe. The child serializes it and the parent deserializes it, so
        /// both sides share property names; its lists default to empty.
        /// </summary>
        private sealed class ReaderResult
        {
            public List<MiriVo.Pki.cert.ReaderStatus> Readers { get; set; } = new List<MiriVo.Pki.cert.ReaderStatus>();
            public List<MiriVo.Pki.cert.TokenInstallerMedia> InstallerMedia { get; set; } = new List<MiriVo.Pki.cert.TokenInstallerMedia>();
            public string Error { get; set; }
        }

        private static readonly object CertScanLock = new object();
        /// <summary>
        /// The most recently started certificate scan, read and replaced only under CertScanLock.
        /// </summary>
        private static Task<List<TkCert>> _certScan;

        private static async Task<T> WithTokenGate<T>(Func<Task<T>> body)
        {
            await TokenGate.WaitAsync();
            try { return await body(); }
            finally { TokenGate.Release(); }
        }

        // Shares one certificate scan among concurrent callers.
        public static Task<List<TkCert>> GetCertsSharedAsync()
        {
            lock (CertScanLock)
            {
                // A running scan is reused, and once it has completed (by success, fault or
                // cancel) the next call starts a new one. Example: three callers arriving during
                // one scan share a single task and its result; a fourth caller after it finishes
                // triggers another scan.
                if (_certScan == null || _certScan.IsCompleted) _certScan = GetCertsAsync();
                return _certScan;
            }
        }

        // Timeout errors start with this fixed prefix so callers can recognize them.
        private static string TimeoutPrefix(string mode) => $"Tiến trình chẩn đoán {mode} quá thời gian";
        /// <summary>
        /// After a certificate scan times out for a driver, that driver is left out of certificate
        /// scans for 60 s. Keys compare case-insensitively, matching the driver-name
        /// de-duplication.
        /// </summary>
        private static readonly TimeSpan HungDriverCooldown = TimeSpan.FromSeconds(60);
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> HungDriverUntil = new System.Collections.Concurrent.ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Expired entries are never removed; they simply compare false.
        /// </summary>
        private static bool IsCoolingDown(string driver) => HungDriverUntil.TryGetValue(driver, out var until) && DateTime.UtcNow < until;

        /// <summary>
        /// Only args[0] is checked here. The mode sits in args[1], and an optional driver name or
        /// thumbprint sits in args[2].
        /// </summary>
        public static bool IsWorkerRequest(string[] args) => args.Length >= 2 && args[0] == "--mirivo-probe";

        /// <summary>
        /// Exit code 0 means the marker line was written. Code 2 means an unknown mode, a wrong
        /// argument count or an argument that failed validation. Code 1 means an exception, whose
        /// text goes to stderr, which the parent does not redirect.
        /// </summary>
        public static int RunWorker(string[] args)
        {
            try
            {
                object result;
                switch (args[1])
                {
                    case "readers" when args.Length == 2:
                        var (readers, error) = MiriVo.Pki.cert.SmartCardReaderProbe.ListReaders();
                        result = new ReaderResult { Readers = readers, Error = error, InstallerMedia = MiriVo.Pki.cert.UsbTokenMediaProbe.Find() };
                        break;
                    case "drivers" when args.Length == 2:
                        result = TokenHandle.GetPkcs11DriverNames();
                        break;
                    // Driver names are checked again inside the child, so the worker only loads a
                    // library file that exists in the expected place.
                    case "tokens" when args.Length == 3 && IsValidDriver(args[2]):
                        result = new TokenHandle().GetListTokenInfo(args[2]);
                        break;
                    case "certs" when args.Length == 3 && IsValidDriver(args[2]):
                        result = new TokenHandle().GetCerts(args[2]);
                        break;
                    case "store-bridge" when args.Length == 2:
                        result = MiriVo.Pki.cert.TokenStoreBridge.Discover();
                        break;
                    case "store-fix" when args.Length == 3 && IsThumbprint(args[2]):
                        result = MiriVo.Pki.cert.TokenStoreBridge.InstallOne(args[2]);
                        break;
                    case "store-sync" when args.Length == 2:
                        result = MiriVo.Pki.cert.TokenStoreBridge.SyncToStore();
                        break;
                    case "store" when args.Length == 2:
                        result = CertUtils.GetStoreCertificates(KeyProviderInfo.GetProviderName);
                        break;
                    default:
                        return 2;
                }
                // JsonSerializer uses the runtime type of an object-typed value, so each mode's
                // result reaches the parent with all its properties.
                Console.WriteLine(Marker + System.Text.Json.JsonSerializer.Serialize(result));
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return 1;
            }
        }

        /// <summary>
        /// Exactly 40 hex digits in either case, the length of a SHA-1 thumbprint written as hex.
        /// </summary>
        private static bool IsThumbprint(string value) =>
            value.Length == 40 && value.All(Uri.IsHexDigit);

        /// <summary>
        /// Accepts only a bare file name: Path.GetFileName strips any directory part, so a name
        /// containing a separator or a rooted path fails the equality check. The name must match a
        /// file in TokenHandle._lib_folder with TokenHandle._lib_type appended, or, on Linux, the
        /// one named library at its fixed path.
        /// </summary>
        private static bool IsValidDriver(string driver) =>
            !string.IsNullOrWhiteSpace(driver) &&
            string.Equals(driver, Path.GetFileName(driver), StringComparison.Ordinal) &&
            (File.Exists(Path.Combine(TokenHandle._lib_folder, driver + TokenHandle._lib_type)) ||
             (OperatingSystem.IsLinux() && driver == "libwdpkcs_SignatureP11" && File.Exists("/usr/lib/WatchData/ProxKey/lib/libwdpkcs_SignatureP11.so")));

        // ArgumentList avoids argument splitting/injection. `dotnet --mirivo-probe`
        // starts the managed assembly in a child process.
        private static async Task<(T Value, string Error)> RunAsync<T>(string mode, string driver, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            try
            {
                // The child is this same executable; if ProcessPath is null, the exception becomes
                // the returned error text.
                var processPath = Environment.ProcessPath ?? throw new InvalidOperationException("Process path unavailable");
                var start = new ProcessStartInfo(processPath)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WorkingDirectory = AppContext.BaseDirectory
                };
                // When hosted by `dotnet`, the entry assembly must be passed as the child application's entry file.
                // A native executable can start the child from its native host directly.
                if (string.Equals(Path.GetFileNameWithoutExtension(processPath), "dotnet", StringComparison.OrdinalIgnoreCase))
                    start.ArgumentList.Add(System.Reflection.Assembly.GetEntryAssembly()?.Location ?? throw new InvalidOperationException("Entry assembly unavailable"));
                start.ArgumentList.Add("--mirivo-probe");
                start.ArgumentList.Add(mode);
                if (driver != null) start.ArgumentList.Add(driver);
                using var process = new Process { StartInfo = start };
                if (!process.Start()) return (default, "Không khởi động được tiến trình chẩn đoán.");
                // Reading stdout starts before the wait for exit. Otherwise a child that fills the
                // pipe buffer would block on its write, never exit, and show up as a false
                // timeout.
                var outputTask = process.StandardOutput.ReadToEndAsync();
                try
                {
                    // Linked to the caller's token, so a cancellation from the caller also lands
                    // in the kill branch and is reported with the timeout message.
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    deadline.CancelAfter(timeout);
                    await process.WaitForExitAsync(deadline.Token);
                }
                catch (OperationCanceledException)
                {
                    // Killing the whole tree also stops any processes the child started; the
                    // untimed wait then lets the process finish exiting before it is disposed.
                    if (!process.HasExited) process.Kill(entireProcessTree: true);
                    await process.WaitForExitAsync();
                    return (default, $"{TimeoutPrefix(mode)} {timeout.TotalSeconds:0} giây.");
                }
                var output = await outputTask;
                // Nonzero exit codes are formatted as 8 hex digits, so the worker's code 2 reads
                // 0x00000002.
                if (process.ExitCode != 0) return (default, $"Tiến trình chẩn đoán {mode} kết thúc với mã 0x{process.ExitCode:X8}.");
                // LastIndexOf takes the final marker, and everything after it, trimmed, is parsed
                // as JSON.
                var markerIndex = output.LastIndexOf(Marker, StringComparison.Ordinal);
                if (markerIndex < 0) return (default, $"Tiến trình chẩn đoán {mode} không trả dữ liệu.");
                var json = output[(markerIndex + Marker.Length)..].Trim();
                // Deserialize returns null for a literal null payload; callers fall back to empty
                // lists.
                return (System.Text.Json.JsonSerializer.Deserialize<T>(json), null);
            }
            catch (Exception ex) { return (default, ex.Message); }
        }

        public static Task<TokenScanResponse> ScanAsync() => WithTokenGate(ScanCoreAsync);

        /// <summary>
        /// The readers probe runs first, and an error from the child process takes precedence over
        /// the error the probe itself reported. Driver names are listed in this process, and each
        /// driver then gets its own tokens child, one after another, so the total time can reach 12
        /// s per driver. A failing driver is logged and added to DriverErrors, and the loop moves
        /// on to the next one.
        /// </summary>
        private static async Task<TokenScanResponse> ScanCoreAsync()
        {
            var response = new TokenScanResponse();
            var readerScan = await RunAsync<ReaderResult>("readers", null, ReaderTimeout);
            var readerResult = readerScan.Value;
            response.Readers = readerResult?.Readers ?? new List<MiriVo.Pki.cert.ReaderStatus>();
            response.ReaderError = readerScan.Error ?? readerResult?.Error;
            response.InstallerMedia = readerResult?.InstallerMedia ?? new List<MiriVo.Pki.cert.TokenInstallerMedia>();
            var drivers = TokenHandle.GetPkcs11DriverNames().Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var driver in drivers)
            {
                var token = await RunAsync<List<TkInfo>>("tokens", driver, DriverTimeout);
                if (token.Error != null)
                {
                    LogFactory.Error($"Token diagnostic driver {driver}: {token.Error}");
                    response.DriverErrors.Add($"{driver}: {token.Error}");
                    continue;
                }
                foreach (var item in token.Value ?? new List<TkInfo>())
                {
                    // Tokens are merged by SerialNumber and the first driver wins; a later driver
                    // reporting the same serial adds nothing.
                    if (!response.Tokens.Any(t => t.SerialNumber == item.SerialNumber)) response.Tokens.Add(item);
                }
            }
            return response;
        }

        public static async Task<List<TkCert>> GetCertsAsync(CancellationToken cancellationToken = default)
        {
            return await WithTokenGate(() => GetCertsCoreAsync(cancellationToken));
        }

        private static async Task<List<TkCert>> GetCertsCoreAsync(CancellationToken cancellationToken)
        {
            var result = new List<TkCert>();
            var seenCerts = new HashSet<string>(StringComparer.Ordinal);
            // Drivers in cooldown are filtered out here; the Where runs only when the Select below
            // is turned into a list.
            var drivers = (await Task.Run(() => TokenHandle.GetPkcs11DriverNames(), cancellationToken)).Distinct(StringComparer.OrdinalIgnoreCase).Where(driver => !IsCoolingDown(driver));
            // Scan all library drivers at once; sequential per-driver scans added
            // their timeouts and could hang every token request for tens of seconds.
            var scans = drivers.Select(async driver => (driver, scan: await RunAsync<List<TkCert>>("certs", driver, DriverTimeout, cancellationToken))).ToList();
            // WhenAll returns results in driver order, so the de-duplication below keeps the copy
            // from the earliest driver.
            var scannedDrivers = await Task.WhenAll(scans);
            foreach (var item in scannedDrivers)
            {
                var driver = item.driver;
                var certs = item.scan.Value;
                var error = item.scan.Error;
                if (error != null)
                {
                    LogFactory.Error($"Certificate scan driver {driver}: {error}");
                    // Only timeouts, recognised by the TimeoutPrefix("certs") text, start a
                    // cooldown; a crash or missing-output error leaves the driver in the next
                    // scan.
                    if (error.StartsWith(TimeoutPrefix("certs"), StringComparison.Ordinal)) HungDriverUntil[driver] = DateTime.UtcNow + HungDriverCooldown;
                    continue;
                }
                foreach (var cert in certs ?? new List<TkCert>())
                {
                    // Certificates are keyed on their raw bytes as Base64, so one certificate seen
                    // through two drivers is returned once; entries without bytes are dropped.
                    if (cert.cert != null && seenCerts.Add(Convert.ToBase64String(cert.cert)))
                        result.Add(cert);
                }
            }
            return result;
        }

        public static async Task<(MiriVo.Pki.cert.TokenStoreSync Value, string Error)> SyncTokenCertsToStoreAsync()
        {
            // Store operations get 20 s each and still take TokenGate, so they wait behind any
            // running scan.
            return await WithTokenGate(() => RunAsync<MiriVo.Pki.cert.TokenStoreSync>("store-sync", null, TimeSpan.FromSeconds(20)));
        }

        public static async Task<(MiriVo.Pki.cert.TokenStoreDiscovery Value, string Error)> DiscoverTokenStoreAsync()
        {
            return await WithTokenGate(() => RunAsync<MiriVo.Pki.cert.TokenStoreDiscovery>("store-bridge", null, TimeSpan.FromSeconds(20)));
        }

        public static async Task<(MiriVo.Pki.cert.TokenStoreInstallResult Value, string Error)> InstallTokenCertAsync(string thumbprint)
        {
            // Checked in the parent before any process starts, then uppercased so the child always
            // receives one form.
            if (!IsThumbprint(thumbprint)) return (null, "Thumbprint không hợp lệ.");
            return await WithTokenGate(() => RunAsync<MiriVo.Pki.cert.TokenStoreInstallResult>("store-fix", thumbprint.ToUpperInvariant(), TimeSpan.FromSeconds(20)));
        }

        // Enumerate the Windows certificate store in an isolated, killable process
        // like the token scans, so a blocked scan can never hang the request;
        // a timeout or failure degrades to an empty list.
        public static async Task<List<CertificateInfo>> GetStoreCertsAsync()
        {
            // Not gated by TokenGate, so it can run alongside a token scan; the error is only
            // logged, and the caller sees the same empty list for an empty store and for a failed
            // scan.
            var result = await RunAsync<List<CertificateInfo>>("store", null, TimeSpan.FromSeconds(6));
            if (result.Error != null) LogFactory.Error($"Windows certificate store scan: {result.Error}");
            return result.Value ?? new List<CertificateInfo>();
        }
    }
}
