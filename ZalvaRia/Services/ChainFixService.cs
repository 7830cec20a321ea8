/*
 * Tries to complete a certificate's trust chain and reports each attempt. It builds the chain,
 * reads CA Issuers URLs from the AIA extension of every chain element, downloads each issuer
 * certificate, and when that fails scrapes pages under a configurable base URL for a certificate
 * link whose text best matches the issuer's CN. A downloaded certificate is installed into the
 * CurrentUser Root or intermediate CA store only if its subject equals the child's issuer and its
 * key verifies the child's signature; the chain is then rebuilt to report the outcome. All network
 * calls share one static HttpClient.
 */
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using MiriVo.Pki;
using ZalvaRia.Models;

namespace ZalvaRia.Services;

/// <summary>
/// Fix chain validation failure: download missing CA/Root certs from AIA
/// and install into Windows CertStore, then return diagnostic report.
/// </summary>
public class ChainFixService
{
    /// <summary>
    /// One client for every instance and call; the 15-second timeout covers AIA downloads and
    /// fallback page fetches alike.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(DownloadTimeoutSec)
    };

    private const string OidAIA = "1.3.6.1.5.5.7.1.1";       // Authority Information Access
    private const string OidCaIssuers = "1.3.6.1.5.5.7.48.2"; // CA Issuers
    /// <summary>
    /// Read once when the type initializes, so changing the variable later in the process has no
    /// effect.
    /// </summary>
    private static readonly string RootCaGovVnBase = Environment.GetEnvironmentVariable("MIRIVO_ROOT_CA_BASE_URL") ?? "https://rootca.gov.vn";
    private const int DownloadTimeoutSec = 15;

    public async Task<ChainFixResponse> FixChainAsync(X509Certificate2 cert)
    {
        var response = new ChainFixResponse { Steps = new List<ChainFixStep>() };

        // Step 0: Build chain to see what's missing
        using var chain = BuildChain(cert, out var chainOk, out var missingIssuers);
        // An already complete chain returns with no steps.
        if (chainOk)
        {
            response.Status = 1;
            response.ChainOk = true;
            response.Message = "Chain đã đầy đủ, không cần sửa.";
            return response;
        }

        // Step 1: Extract AIA CA Issuers URLs from cert + chain elements
        var missingCerts = CollectMissingCerts(cert, chain, missingIssuers);

        // Step 2: Download & install each missing cert
        foreach (var item in missingCerts)
        {
            // Downloads run one after another, and a failed step does not stop the remaining ones.
            var step = await FetchAndInstallAsync(item.issuerDn, item.url, item.isRoot, item.child);
            response.Steps.Add(step);
        }

        // Step 3: Rebuild chain to verify
        using var chainAfter = BuildChain(cert, out var chainOkAfter, out _);
        // The rebuild sees certificates just added to the CurrentUser stores.
        response.ChainOk = chainOkAfter;
        // Status is 1 when any step installed, even if the chain is still incomplete; for example,
        // one failed and one installed step give Status 1 with ChainOk possibly false.
        response.Status = response.Steps.Any(s => s.Installed) ? 1 : 0;
        response.Message = chainOkAfter
            ? "Đã cài đủ chain thành công."
            : "Đã thử cài nhưng chain vẫn chưa đầy đủ.";

        return response;
    }

    /// <summary>
    /// The returned chain is owned and disposed by the caller.
    /// </summary>
    private static X509Chain BuildChain(X509Certificate2 cert, out bool chainOk, out List<string> missingIssuers)
    {
        missingIssuers = new List<string>();
        var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
        // Lets the platform fetch missing intermediates itself before this service tries.
        chain.ChainPolicy.DisableCertificateDownloads = false; // Windows AIA auto-download

        chain.Build(cert);
        // AllFlags lets Build succeed on a partial chain or an untrusted root, which are exactly
        // what this fix looks for, so those statuses decide.
        chainOk = !chain.ChainStatus.Any(s => s.Status is X509ChainStatusFlags.PartialChain or X509ChainStatusFlags.UntrustedRoot);
        if (!chainOk)
        {
            // Collect untrusted/missing issuers
            foreach (var element in chain.ChainElements)
            {
                foreach (var status in element.ChainElementStatus)
                {
                    if (status.Status == X509ChainStatusFlags.PartialChain ||
                        status.Status == X509ChainStatusFlags.UntrustedRoot ||
                        status.Status == X509ChainStatusFlags.RevocationStatusUnknown)
                    {
                        // Records the subject of the element carrying the bad status, not of its
                        // issuer.
                        var dn = element.Certificate.Subject;
                        if (!missingIssuers.Contains(dn))
                            missingIssuers.Add(dn);
                    }
                }
            }
        }
        return chain;
    }

    /// <summary>
    /// Returns one entry per distinct URL, pairing it with the chain element whose issuer that URL
    /// should serve, so the download can later be checked against that child.
    /// </summary>
    private List<(string issuerDn, string url, bool isRoot, X509Certificate2 child)> CollectMissingCerts(
        X509Certificate2 leaf, X509Chain chain, List<string> missingIssuers)
    {
        var result = new List<(string, string, bool, X509Certificate2)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var element in chain.ChainElements)
        {
            var cert2 = element.Certificate;
            var aiaUrls = GetCaIssuersFromAia(cert2);
            // Only a first guess for the store; after download the store is chosen from the
            // fetched certificate itself.
            var isRoot = cert2.Subject == cert2.Issuer;

            foreach (var url in aiaUrls)
            {
                // URLs are compared case-insensitively and the first element wins, so when the
                // leaf and an intermediate name the same URL only the entry from the earlier
                // element is kept.
                if (!seen.Contains(url))
                {
                    seen.Add(url);
                    result.Add((cert2.Issuer, url, isRoot, cert2));
                }
            }
        }

        // If no AIA URLs found from chain elements, fall back to the leaf's AIA URLs
        if (!result.Any())
        {
            // Reached only when no chain element yielded a URL; the entries are marked non-root
            // with the leaf as child.
            var aiaUrls = GetCaIssuersFromAia(leaf);
            foreach (var url in aiaUrls)
            {
                if (!seen.Contains(url))
                {
                    seen.Add(url);
                    result.Add((leaf.Issuer, url, false, leaf));
                }
            }
        }

        return result;
    }

    private static List<string> GetCaIssuersFromAia(X509Certificate2 cert)
    {
        var urls = new List<string>();
        try
        {
            var aiaExt = cert.Extensions[OidAIA];
            // A certificate without the AIA extension yields no URLs.
            if (aiaExt == null) return urls;

            // Only the CA Issuers access descriptions, read as ASN.1; OCSP locations are left out.
            foreach (var url in CertExtention.GetAuthorityInformationAccessCaIssuersUrl(cert))
            {
                // Keeps only http and https locations and drops exact duplicates.
                if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !urls.Contains(url))
                    urls.Add(url);
            }
        }
        catch { /* parse error — return empty */ }
        // After a parse error this holds whatever was gathered before it, possibly nothing.
        return urls;
    }

    private async Task<ChainFixStep> FetchAndInstallAsync(string issuerDn, string primaryUrl, bool isRoot, X509Certificate2 child)
    {
        // Subject starts as the CN taken from the issuer DN, which serves as the fallback search
        // text; a successful install replaces it with the fetched certificate's name.
        var step = new ChainFixStep
        {
            Issuer = issuerDn,
            Subject = ExtractCN(issuerDn),
            Url = primaryUrl,
            StoreName = isRoot ? "Root" : "CA",
            Source = "aia"
        };

        // Try primary URL
        byte[]? certBytes = await TryDownloadAsync(primaryUrl);

        // Fallback to rootca.gov.vn if primary failed
        if (certBytes == null || certBytes.Length == 0)
        {
            // Source is marked as the fallback even when the search then finds no link.
            step.Source = "rootca.gov.vn";
            var fallbackUrl = await FindOnRootCaGovVnAsync(step.Subject);
            if (!string.IsNullOrEmpty(fallbackUrl))
            {
                step.Url = fallbackUrl;
                certBytes = await TryDownloadAsync(fallbackUrl);
            }
        }

        if (certBytes == null || certBytes.Length == 0)
        {
            step.Installed = false;
            step.Error = "Không thể download chứng thư CA/Root.";
            return step;
        }

        try
        {
            // Bytes that do not parse as a certificate throw here and end up in the step's Error.
            var caCert = new X509Certificate2(certBytes);
            // Only the certificate that issued the child goes into a store: its name must be the
            // child's issuer, and its key must verify the child's signature.
            var parser = new Org.BouncyCastle.X509.X509CertificateParser();
            // Compares the encoded names byte for byte, stricter than comparing the formatted DN
            // strings.
            if (!caCert.SubjectName.RawData.AsSpan().SequenceEqual(child.IssuerName.RawData))
                throw new Exception("Chứng thư tải về không phải CA đã cấp chứng thư " + child.Subject + ".");
            // Verify throws when the child's signature does not check out under the downloaded
            // key, so a wrong certificate is never installed.
            parser.ReadCertificate(child.RawData).Verify(parser.ReadCertificate(caCert.RawData).GetPublicKey());
            step.Subject = caCert.GetNameInfo(X509NameType.SimpleName, false);
            step.Issuer = caCert.Issuer;
            var isRootForced = caCert.Subject == caCert.Issuer;
            step.StoreName = isRootForced ? "Root" : "CA";

            // Self-signed certificates go to the trusted Root store, all others to the
            // intermediate CA store, both for the current user only.
            var storeType = isRootForced ? StoreName.Root : StoreName.CertificateAuthority;
            using var store = new X509Store(storeType, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);

            // A certificate already present by thumbprint is not added again but still counts as
            // installed.
            var exists = store.Certificates.Cast<X509Certificate2>()
                .Any(c => string.Equals(c.Thumbprint, caCert.Thumbprint, StringComparison.OrdinalIgnoreCase));

            if (!exists)
            {
                store.Add(caCert);
            }
            store.Close();

            step.Installed = true;
        }
        catch (Exception ex)
        {
            step.Installed = false;
            step.Error = ex.Message;
        }

        return step;
    }

    private static async Task<byte[]?> TryDownloadAsync(string url)
    {
        try
        {
            using var resp = await _http.GetAsync(url);
            // Returns null on a non-success status or any exception, including the timeout; an
            // empty body comes back as an empty array, which callers treat as failure.
            if (!resp.IsSuccessStatusCode) return null;

            return await resp.Content.ReadAsByteArrayAsync();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tries the three pages in order and returns the best link from the first page that has any
    /// positive match; a page that fails to load or scores nothing moves on to the next.
    /// </summary>
    private static async Task<string?> FindOnRootCaGovVnAsync(string cn)
    {
        // rootca.gov.vn publishes CA/Root cert lists — try common endpoints
        try
        {
            var endpoints = new[]
            {
                $"{RootCaGovVnBase}/download",
                $"{RootCaGovVnBase}/cacert",
                RootCaGovVnBase
            };

            var normalizedCn = NormalizeName(cn);
            foreach (var baseUrl in endpoints)
            {
                string html;
                try
                {
                    html = await _http.GetStringAsync(baseUrl);
                }
                catch
                {
                    continue;
                }

                // Extract href links that look like cert downloads (.cer, .crt, .p7b, .der)
                var linkRegex = new Regex(
                    @"<a\s[^>]*href=[""']([^""']+\.(cer|crt|p7b|der))[""'][^>]*>(.*?)</a>",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // Group 1 is the href ending in a certificate extension and group 3 is the link's
                // inner HTML.
                var matches = linkRegex.Matches(html);

                string? bestUrl = null;
                int bestScore = 0;

                foreach (Match m in matches)
                {
                    var href = m.Groups[1].Value.Trim();
                    // Strips nested tags so only visible link text is scored along with the href.
                    var linkText = Regex.Replace(m.Groups[3].Value, @"<[^>]+>", "").Trim();
                    var normalizedLink = NormalizeName(linkText + " " + href);

                    int score = ScoreMatch(normalizedCn, normalizedLink);

                    // Strictly greater, so ties keep the earliest link and a score of 0 is never
                    // chosen.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        // Relative links are joined to the base URL rather than to the page they
                        // came from: "/files/a.cer" becomes base + "/files/a.cer".
                        bestUrl = href.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                            ? href
                            : $"{RootCaGovVnBase}/{href.TrimStart('/')}";
                    }
                }

                if (bestUrl != null) return bestUrl;
            }
        }
        catch { /* rootca.gov.vn parse error */ }

        return null;
    }

    private static string NormalizeName(string s)
    {
        // Every character outside a-z and 0-9, accented letters included, turns into a space, and
        // the single Replace collapses only pairs: "Root CA (G2)" becomes "root ca  g2 ", trimmed
        // and collapsed to "root ca g2".
        return Regex.Replace(s.ToLowerInvariant(), @"[^a-z0-9]", " ")
            .Trim().Replace("  ", " ");
    }

    private static int ScoreMatch(string query, string target)
    {
        int score = 0;
        foreach (var word in query.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Words of one or two letters are ignored and matching is by substring, so "root ca
            // g2" scores at most 1, for "root".
            if (word.Length > 2 && target.Contains(word)) score++;
        }
        return score;
    }

    private static string ExtractCN(string dn)
    {
        // Takes the first CN value up to the next comma, as "CN=Sample CA, O=X" gives "Sample CA";
        // a DN without CN is returned whole.
        var match = Regex.Match(dn, @"CN=([^,]+)", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.Trim() : dn;
    }
}
