/*
 * Stores an alert configuration as indented JSON in the user's application-data folder and,
 * separately, scans the personal (My) certificate stores for certificates whose serials the caller
 * does not already know. LoadConfig never throws: a missing file, a JSON null or any read or parse
 * error all yield a default AlertConfig. SaveConfig stamps the update time and overwrites the
 * whole file, letting I/O errors reach the caller. ScanNewCerts does not read the saved file; the
 * caller supplies the known serials.
 */
using System.Text.Json;
using MiriVo.Pki;
using ZalvaRia.Models;

namespace ZalvaRia.Services;

public class AlertConfigService
{
    /// <summary>
    /// Shared by load and save; only SaveConfig creates the folder, so LoadConfig on a fresh
    /// profile simply finds no file.
    /// </summary>
    private static readonly string ConfigDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MiriVo");
    private static readonly string ConfigPath = Path.Combine(ConfigDir, "alert-config.json");

    /// <summary>
    /// Case-insensitive reading lets a file whose property casing differs from the model still
    /// load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public AlertConfig LoadConfig()
    {
        try
        {
            // A first run before any save gets defaults instead of an error.
            if (!File.Exists(ConfigPath))
                return new AlertConfig();

            var json = File.ReadAllText(ConfigPath);
            return JsonSerializer.Deserialize<AlertConfig>(json, JsonOpts) ?? new AlertConfig();
        }
        catch (Exception ex)
        {
            // Only the message is logged, and the caller cannot tell a corrupt file from a missing
            // one.
            LogFactory.Error($"[AlertConfig] Load error: {ex.Message}");
            return new AlertConfig();
        }
    }

    public string SaveConfig(AlertConfig config)
    {
        if (!Directory.Exists(ConfigDir))
            Directory.CreateDirectory(ConfigDir);

        // Mutates the caller's object; the round-trip "o" format keeps the local offset.
        config.UpdatedAt = DateTime.Now.ToString("o");
        var json = JsonSerializer.Serialize(config, JsonOpts);
        File.WriteAllText(ConfigPath, json);
        LogFactory.Info($"[AlertConfig] Saved to {ConfigPath}");
        return ConfigPath;
    }

    /// <summary>
    /// Scan cert store, return certificates NOT in known serials list (new certs).
    /// </summary>
    public List<AlertCertEntry> ScanNewCerts(IEnumerable<string> knownSerials)
    {
        // Case-insensitive so a serial given in lower-case hex still matches the store's
        // upper-case form; a null list counts as empty.
        var known = new HashSet<string>(knownSerials ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var result = new List<AlertCertEntry>();

        var storeLocations = new[]
        {
            System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser,
            System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine
        };

        foreach (var loc in storeLocations)
        {
            // Each location has its own try, so failing to open the LocalMachine store keeps the
            // CurrentUser results already gathered.
            try
            {
                using var store = new System.Security.Cryptography.X509Certificates.X509Store(
                    System.Security.Cryptography.X509Certificates.StoreName.My, loc);
                store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);

                foreach (var cert in store.Certificates)
                {
                    var serial = cert.SerialNumber ?? "";
                    if (!known.Contains(serial))
                    {
                        result.Add(new AlertCertEntry
                        {
                            Serial = serial,
                            SubjectCN = cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false),
                            Issuer = cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, true),
                            NotAfter = cert.NotAfter.ToString("yyyy-MM-dd HH:mm:ss"),
                            Base64 = Convert.ToBase64String(cert.RawData),
                            AddedAt = DateTime.Now.ToString("o")
                        });
                        // Adding the serial makes a certificate present in both stores appear
                        // once, taken from CurrentUser since it is scanned first.
                        known.Add(serial);
                    }
                }
                store.Close();
            }
            catch (Exception ex)
            {
                LogFactory.Error($"[AlertConfig] Scan store error: {ex.Message}");
            }
        }

        return result;
    }
}
