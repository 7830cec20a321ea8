using MiriVo.Pki;
using MiriVo.Pki.cert;
using ZalvaRia.Filters;
using ZalvaRia.Services;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Serilog;
using Serilog.Events;
using System.Net;

class Program
{
    static void Main(string[] args)
    {
        // When launched as an isolated token worker, run the worker and exit.
        if (IsolatedTokenProbe.IsWorkerRequest(args))
        {
            Environment.ExitCode = IsolatedTokenProbe.RunWorker(args);
            return;
        }

        // ─── Log directory (Windows: %APPDATA%\MiriVo\Log, cross-platform same path) ───
        string logDir = GetLogDir();
        Directory.CreateDirectory(logDir);
        string appLogPath = Path.Combine(logDir, "mirivo-api-.log");

        // ─── Bootstrap logger — catches startup crashes ────────────────
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.Hosting.Lifetime", LogEventLevel.Information)
            .Enrich.FromLogContext()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                path: appLogPath,
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1024 * 1024 * 1024,  // 1 GB per file — rolls daily; retain 30 days
                retainedFileCountLimit: 30,
                buffered: false,
                outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u5}] {Message:lj}{NewLine}{Exception}",
                encoding: System.Text.Encoding.UTF8)
            .CreateLogger();

        var builder = WebApplication.CreateBuilder(args);

        // ─── Serilog ─────────────────────────────────────────────────
        builder.Host.UseSerilog();

        // ─── Services ────────────────────────────────────────────────
        builder.Services
            .AddControllers(options =>
            {
                options.Filters.Add<VerifyErrorCodeFilter>();
            });
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen(c =>
        {
            c.SwaggerDoc("v1", new Microsoft.OpenApi.Models.OpenApiInfo
            {
                Title = "MiriVo Desktop Local API",
                Version = "v1",
                Description = "API ký số cục bộ của MiriVo Desktop (chỉ lắng nghe trên localhost)."
            });

            // Use FullName only (no AssemblyQualifiedName with version/PublicKeyToken)
            c.CustomSchemaIds(t => t.FullName);

            // Include only endpoints that belong to a known group.
            c.DocInclusionPredicate((_, api) => GetApiGroup(api) != null);

            // Group endpoints by category so they appear under Sign / Verify /
            // Certificates tabs in Swagger UI.
            c.TagActionsBy(api => new[] { GetApiGroup(api)! });
        });

        // ─── Deployment hardening gate ───────────────────────────────
        // Refuse to start (and bind nothing) when the deployment settings are unsafe.
        var securityErrors = DeploymentSecurity.Validate();
        if (securityErrors.Count > 0)
        {
            foreach (var err in securityErrors)
                Log.Fatal("Refusing to start: {Error}", err);

            Log.CloseAndFlush();
            Environment.ExitCode = 78;
            return;
        }

        // ─── MiriVo initialization ───────────────────────────────────
        int port = Utils.GetPortConfig();

        ProcessUtils.KillProcessByName("MiriVo-Api.exe");
        NetworkUtils.KillProcessOnPort(port);

        SigningOptions config = Utils.GetConfigInfo();
        if (string.IsNullOrEmpty(config.AddSuffix))
            config.AddSuffix = "_signed";

        Utils.CreateDefaultFolders();

        if (string.IsNullOrEmpty(config.SourcePath))
        {
            string documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string mirivoFolder = Path.Combine(documentsPath, "MiriVo");
            if (!Directory.Exists(mirivoFolder))
                Directory.CreateDirectory(mirivoFolder);

            string subFolder = Path.Combine(mirivoFolder, "Documents");
            if (!Directory.Exists(subFolder))
                Directory.CreateDirectory(subFolder);

            config.SourcePath = mirivoFolder;
        }

        // ─── Kestrel ─────────────────────────────────────────────────
        // Localhost loopback is always bound.
        builder.WebHost.ConfigureKestrel(serverOptions =>
        {
            serverOptions.Listen(IPAddress.Loopback, port);

            // ─── Optional extra listeners (LAN) ──────────────────────
            // Reads MIRIVO_EXTRA_LISTEN_ADDRESSES (comma separated) and binds
            // each entry in addition to the loopback bind above.
            //
            // Wildcards (0.0.0.0 / [::]) are rejected — exposing every interface
            // incl. public NICs is never intended for this use case.
            string? extraListen = Environment.GetEnvironmentVariable(DeploymentSecurity.ExtraListenEnvVar);
            foreach (var raw in (extraListen ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (IPAddress.TryParse(raw, out var ip)
                    && !IPAddress.IsLoopback(ip)                 // loopback already bound above — refuse a duplicate
                    && !ip.Equals(IPAddress.Any)                 // 0.0.0.0 — wildcard refused on purpose
                    && !ip.Equals(IPAddress.IPv6Any))            // [::]    — same
                {
                    serverOptions.Listen(ip, port);
                }
                else
                {
                    Console.Error.WriteLine($"Ignoring MIRIVO_EXTRA_LISTEN_ADDRESSES entry '{raw}' (must be a specific non-loopback IP)");
                }
            }
        });

        // ─── Singletons ───────────────────────────────────────────────
        builder.Services.AddSingleton(serviceProvider => new FileWatcherService(config.SourcePath));
        builder.Services.AddSingleton<ChainFixService>();
        builder.Services.AddSingleton<AlertConfigService>();
        builder.Services.AddSingleton<TokenDiagnosticService>();
        builder.Services.AddSingleton<SoftwareInventoryService>();
        builder.Services.AddSingleton<SoftwareDiagnosticService>();

        string? corsOrigins = Environment.GetEnvironmentVariable("MIRIVO_CORS_ALLOWED_ORIGINS");
        builder.Services.AddCors(options =>
        {
            options.AddPolicy("MiriVoCors", policy =>
            {
                if (!string.IsNullOrWhiteSpace(corsOrigins))
                {
                    if (corsOrigins.Trim() == "*")
                    {
                        policy.AllowAnyOrigin()
                              .AllowAnyHeader()
                              .AllowAnyMethod();
                    }
                    else
                    {
                        var origins = corsOrigins.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        policy.WithOrigins(origins)
                              .AllowAnyHeader()
                              .AllowAnyMethod();
                    }
                }
            });
        });

        var app = builder.Build();

        if (OperatingSystem.IsWindows())
        {
            // Token certificates are loaded on demand through the isolated worker.
            CertUtils.TokenCertificateLoader = () =>
            {
                var (sync, err) = IsolatedTokenProbe.SyncTokenCertsToStoreAsync().GetAwaiter().GetResult();
                if (sync == null)
                    LogFactory.Error("On-demand token certificate load failed: " + err);
                return sync?.Results.Any(r => r.Status == "installed") ?? false;
            };
        }

        app.UseCors("MiriVoCors");

        app.UseSwagger();
        app.UseSwaggerUI(c =>
        {
            c.SwaggerEndpoint("/swagger/v1/swagger.json", "MiriVo Desktop Local API v1");
            c.DocumentTitle = "MiriVo Desktop API";
        });

        // ─── Request/response logger middleware ───────────────────────
        app.UseMiddleware<ZalvaRia.Middleware.RequestResponseLoggingMiddleware>();

        // ─── Initialize MiriVo + FileWatcher ─────────────────────────
        app.Services.GetRequiredService<FileWatcherService>();

        Log.Information(
            "MiriVo API started | bind=127.0.0.1 | port={Port} | logDir={LogDir}",
            port, logDir
        );

        app.MapControllers();

        // Best-effort, fire-and-forget PKCS#11 driver pre-scan, kept off the startup path.
        _ = Task.Run(() =>
        {
            try { TokenHandle.GetPkcs11DriverNames(); }
            catch (Exception ex) { Log.Warning(ex, "PKCS#11 driver pre-scan failed"); }
        });

        app.Run();
    }

    /// <summary>
    /// Log directory used by both bootstrap and app file sinks.
    /// Windows : %APPDATA%\MiriVo\Log
    /// macOS   : ~/Library/MiriVo/Log
    /// Linux   : ~/MiriVo/Log
    /// </summary>
    internal static string GetLogDir()
    {
        if (OperatingSystem.IsWindows())
        {
            string userAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(userAppData, "MiriVo", "Log");
        }
        else if (OperatingSystem.IsMacOS())
        {
            string userHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(userHome, "Library", "MiriVo", "Log");
        }
        else
        {
            string userHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(userHome, "MiriVo", "Log");
        }
    }

    // Single source of truth for Swagger filtering AND tag grouping.
    internal static string? GetApiGroup(Microsoft.AspNetCore.Mvc.ApiExplorer.ApiDescription api)
    {
        string rel = "/" + (api.RelativePath ?? "").Split('?')[0].Trim('/');
        string? method = api.HttpMethod?.ToUpperInvariant();

        // 1. Sign — decided by route + method ONLY, never by controller name.
        if (rel == "/" && method == "POST") return "Sign";

        // 2. Verify — decided by route prefix ONLY, independent of controller.
        if (rel.StartsWith("/api/v2/")) return "Verify";

        // 3. Certificates.
        if (method == "GET" && (rel == "/certificates" || rel == "/certificates/{serial}"))
            return "Certificates";

        return null;
    }
}
