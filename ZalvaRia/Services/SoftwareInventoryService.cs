/*
 * Lists the software installed on this machine: on Windows the uninstall entries of the registry
 * (machine 64/32-bit views and the current user), elsewhere the installed packages of the Debian
 * package database. The list is cached until a refresh is asked for. Find matches entries whose
 * name contains any of the given patterns, ignoring case, and CompareVersions compares dotted
 * version strings number by number.
 */
using Microsoft.Win32;
using ZalvaRia.Models;

namespace ZalvaRia.Services
{
    /// <summary>
    /// Each instance holds its own cache, and _lock serialises every build and read of it.
    /// </summary>
    public class SoftwareInventoryService
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private readonly object _lock = new();
        /// <summary>
        /// Null until the first GetInstalled call; after that, every caller receives this same list
        /// instance until a refresh replaces it.
        /// </summary>
        private List<InstalledSoftware>? _cache;

        /// <summary>
        /// Builds the list once and rebuilds it only when refresh is true; entries with the same
        /// (Name, Version) collapse to the first one read, so on Windows the 64-bit machine view
        /// wins over the 32-bit view and the current user, and the result is sorted by name
        /// ignoring case.
        /// </summary>
        public List<InstalledSoftware> GetInstalled(bool refresh = false)
        {
            lock (_lock)
            {
                if (_cache == null || refresh)
                    _cache = (OperatingSystem.IsWindows() ? ReadRegistry() : ReadDpkgStatus("/var/lib/dpkg/status"))
                        .GroupBy(s => (s.Name, s.Version)).Select(g => g.First())
                        .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
                return _cache;
            }
        }

        /// <summary>
        /// Blank patterns are dropped first, so an empty or all-blank pattern list matches nothing,
        /// because Any over no patterns is false; a pattern matches as a case-insensitive substring
        /// of the name.
        /// </summary>
        public List<InstalledSoftware> Find(IEnumerable<string> patterns)
        {
            var list = patterns.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            return GetInstalled().Where(s => list.Any(p => s.Name.Contains(p, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        /// <summary>
        /// Splits each version on '.', '-', '+', '~' and ':' and keeps each part's leading digits,
        /// or 0 when there are none; "1.10" against "1.9" gives [1,10] and [1,9], so the result is
        /// positive, and "2.0-rc1" parses as [2,0,0].
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            static int[] Parts(string v) => v.Split('.', '-', '+', '~', ':')
                .Select(p => int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0).ToArray();
            var x = Parts(a);
            var y = Parts(b);
            // The shorter version is padded with zeros, so "1.0" and "1.0.0" compare equal and the
            // method returns 0.
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
                if (c != 0) return c;
            }
            return 0;
        }

        private static List<InstalledSoftware> ReadRegistry()
        {
            var list = new List<InstalledSoftware>();
            if (!OperatingSystem.IsWindows()) return list;
            // Reads the 64-bit machine view, then the 32-bit machine view, then the current user;
            // this order decides which duplicate GetInstalled keeps.
            foreach (var (hive, view) in new[] { (RegistryHive.LocalMachine, RegistryView.Registry64), (RegistryHive.LocalMachine, RegistryView.Registry32), (RegistryHive.CurrentUser, RegistryView.Default) })
            {
                using var root = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(UninstallKey);
                if (root == null) continue;
                foreach (var name in root.GetSubKeyNames())
                {
                    using var k = root.OpenSubKey(name);
                    // Subkeys without a non-blank DisplayName string are skipped; missing version,
                    // publisher or location values become empty strings.
                    if (k?.GetValue("DisplayName") is not string display || string.IsNullOrWhiteSpace(display)) continue;
                    list.Add(new InstalledSoftware
                    {
                        Name = display,
                        Version = k.GetValue("DisplayVersion") as string ?? "",
                        Publisher = k.GetValue("Publisher") as string ?? "",
                        Location = k.GetValue("InstallLocation") as string ?? ""
                    });
                }
            }
            return list;
        }

        private static List<InstalledSoftware> ReadDpkgStatus(string path)
        {
            var list = new List<InstalledSoftware>();
            if (!File.Exists(path)) return list;
            // Each package record is a block separated from the next by a blank line.
            foreach (var block in File.ReadAllText(path).Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
            {
                // Lines that start with whitespace are continuation lines and are dropped; the key
                // is the text before the first colon, the value is the trimmed rest, and for a
                // repeated key the first value is kept.
                var fields = block.Split('\n').Where(l => l.Length > 0 && !char.IsWhiteSpace(l[0]) && l.Contains(':'))
                    .Select(l => (Key: l[..l.IndexOf(':')], Value: l[(l.IndexOf(':') + 1)..].Trim()))
                    .GroupBy(f => f.Key).ToDictionary(g => g.Key, g => g.First().Value);
                if (!fields.TryGetValue("Package", out var package)) continue;
                // Keeps a record only when its Status ends in "installed" but not in
                // "not-installed"; a record with no Package or Status field is skipped.
                if (!fields.TryGetValue("Status", out var status) || !status.EndsWith("installed") || status.EndsWith("not-installed")) continue;
                list.Add(new InstalledSoftware
                {
                    Name = package,
                    Version = fields.GetValueOrDefault("Version", ""),
                    Publisher = fields.GetValueOrDefault("Maintainer", ""),
                    Location = ""
                });
            }
            return list;
        }
    }
}
