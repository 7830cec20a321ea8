/*
 * Resolves a font name to a font file path. On Windows it scans the machine's registered fonts in
 * the registry, on Linux it asks fontconfig's fc-list, and on any other OS it returns null.
 * GetDefaultFontPath gives a fixed fallback file per OS without checking that the file exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MiriVo.Pki
{
    public class FontHandle
    {
        public static string GetFontPath(string fontName)
        {
            if (Utils.isWindows())
            {
                return GetFontPathWindows(fontName);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return GetFontPathLinux(fontName);
            }

            return null;
        }

        /// <summary>
        /// Matches the registry value name by prefix, case-insensitively, and returns the first
        /// match whose file exists in the Fonts folder. For example "Arial" can match "Arial Bold
        /// (TrueType)" if that value is listed first. Returns null when the key is absent or
        /// nothing matches.
        /// </summary>
        public static string GetFontPathWindows(string fontName)
        {
            string registryKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryKey))
            {
                if (key != null)
                {
                    string[] valueNames = key.GetValueNames();
                    foreach (string name in valueNames)
                    {
                        if (name.StartsWith(fontName, StringComparison.OrdinalIgnoreCase))
                        {
                            string fontFile = key.GetValue(name) as string;
                            if (!string.IsNullOrEmpty(fontFile))
                            {
                                // Path.Combine returns fontFile unchanged when it is already
                                // rooted, so both bare file names and full paths resolve.
                                string fontPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), fontFile);
                                if (File.Exists(fontPath))
                                {
                                    return fontPath;
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }

        private static string GetFontPathLinux(string fontName)
        {
            try
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo
                {
                    FileName = "fc-list",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // The pattern ":family=name" filters fc-list to that family, and the "file" element
                // asks it to print only each match's file path.
                processStartInfo.ArgumentList.Add(":family=" + fontName);
                processStartInfo.ArgumentList.Add("file");

                using (Process process = Process.Start(processStartInfo))
                {
                    if (process != null)
                    {
                        string output = process.StandardOutput.ReadToEnd();
                        string[] lines = output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string line in lines)
                        {
                            // At most two parts, so only the text before the first colon is taken
                            // as the path; lines without a colon are skipped.
                            string[] parts = line.Split(new[] { ':' }, 2);
                            if (parts.Length == 2)
                            {
                                string path = parts[0].Trim();
                                if (File.Exists(path))
                                {
                                    return path;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers failures such as fc-list not being installed; the method then returns
                // null.
                Console.WriteLine("Error fetching font path on Linux: " + ex.Message);
            }

            return null;
        }

        public static string GetDefaultFontPath()
        {
            if (Utils.isWindows())
            {
                // Windows default Arial path
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // A fixed path returned without checking that the file exists.
                return "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
            }

            return null;
        }
    }
}
