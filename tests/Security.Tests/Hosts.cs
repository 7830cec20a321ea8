// Reads what hosts/start.sh set up on this machine (.hosts/hosts.env) and runs one shared service
// for the job tests, with the signing API on and the test signer's PKCS#12 in its user store.
using System.Security.Cryptography.X509Certificates;

namespace Security.Tests;

public static class Hosts
{
    /// <summary>
    /// Walks up from the test binary folder to the first directory holding Security.sln. When none
    /// is found, the static initializer throws, so no member of Hosts can be used.
    /// </summary>
    public static readonly string Root = FindRoot();
    public static readonly string Dir = Environment.GetEnvironmentVariable("MIRIVO_HOSTS_DIR") ?? Path.Combine(Root, ".hosts");
    /// <summary>
    /// Lines without '=' are skipped. The key is the text before the first '=' and the value is
    /// everything after it, so "A=b=c" gives key A and value "b=c". A repeated key makes
    /// ToDictionary throw.
    /// </summary>
    private static readonly Dictionary<string, string> Env = File.ReadAllLines(Path.Combine(Dir, "hosts.env"))
        .Where(l => l.Contains('=')).ToDictionary(l => l[..l.IndexOf('=')], l => l[(l.IndexOf('=') + 1)..]);

    public static string Get(string key) => Env[key];
    public static IReadOnlyDictionary<string, string> All => Env;
    public static byte[] Bytes(string file) => File.ReadAllBytes(Path.Combine(Dir, file));
    /// <summary>
    /// The key is loaded exportable so it can be written out again, as ServiceFixture does.
    /// </summary>
    public static X509Certificate2 Signer() => X509CertificateLoader.LoadPkcs12(Bytes("signer.p12"), "", X509KeyStorageFlags.Exportable);

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Security.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("Security.sln not found");
    }
}

public sealed class ServiceFixture : IDisposable
{
    public ServiceProcess Service { get; }

    public ServiceFixture()
    {
        // Every hosts.env entry is copied into the service's environment, and the signing API is
        // switched on.
        var env = new Dictionary<string, string>(Hosts.All) { ["MIRIVO_ENABLE_SIGNING_API"] = "true" };
        // waitForStart is false, but because beforeStart is given, ServiceProcess still waits
        // until the port accepts connections.
        Service = new ServiceProcess(env, waitForStart: false, beforeStart: home =>
        {
            // The .NET user store on Linux keeps each certificate as <thumbprint>.pfx.
            var my = Path.Combine(home, ".dotnet", "corefx", "cryptography", "x509stores", "my");
            Directory.CreateDirectory(my);
            foreach (var p12 in new[] { "signer.p12", "chain.p12" })
            {
                var cert = X509CertificateLoader.LoadPkcs12(Hosts.Bytes(p12), "", X509KeyStorageFlags.Exportable);
                // Each certificate is exported as PKCS#12 with its key and named by thumbprint.
                // The service then finds it in its user store.
                File.WriteAllBytes(Path.Combine(my, cert.Thumbprint + ".pfx"), cert.Export(X509ContentType.Pkcs12));
            }
        });
    }

    public HttpClient Client => Service.Client;

    public void Dispose() => Service.Dispose();
}

/// <summary>
/// Every class marked with this collection shares one ServiceFixture, so a single service process
/// serves all of them.
/// </summary>
[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
