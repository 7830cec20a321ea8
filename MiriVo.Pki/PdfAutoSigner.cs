/*
 * Turns a JSON stamp configuration into a signature-appearance object and drives one signing run
 * for a single file, with helpers that copy, move or save files under non-colliding names. Sign
 * reads the configured folders, makes sure they exist, and copies the input to the originals
 * folder and to the files folder. It then takes the certificate from a PKCS#11 token on Linux or
 * from the system store elsewhere, and checks it. Next it builds the appearance and the page list
 * and calls the signer. The result is saved with a suffix, optionally after adding LTV data, and
 * the input is deleted; if the input is still there at the end, it is moved to a "_failed" name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Org.BouncyCastle.X509;

namespace MiriVo.Pki
{
    public class PdfAutoSigner
    {
        /// <summary>
        /// The options are read by key with per-key defaults, so a missing key never throws. A
        /// present key with the wrong JSON kind can throw, such as a string where a boolean is
        /// expected.
        /// </summary>
        public static PDFSignatureAP MapJsonToSignatureAP(string jsonContent, X509Certificate2 selectedCert = null)
        {
            // Values come back as JsonElement boxed in object, which is why the helpers below test
            // for JsonElement or call ToString. Malformed JSON throws here, while the literal
            // "null" yields null and is caught below.
            var root = JsonSerializer.Deserialize<Dictionary<string, object>>(jsonContent);

            if (root == null)
            {
                var ms = "Can not parse signature configuration!";
                LogFactory.Error(ms);
                throw new Exception(ms);
            }

            // Reason and location are set only when their Use flags are on. Otherwise they stay
            // null rather than empty.
            PDFSignatureAP stamp = new PDFSignatureAP
            {
                SignStampType = GetValue(root, "SignStampType", "Description"), //Graphic or Description

                DateFormat = GetValue(root, "DateFormat", "MM/dd/yyyy HH:mm:ss"),
                SigReason = IsEnabled(root, "UseReason") ? GetValue(root, "Reason") : null,
                SigLocation = IsEnabled(root, "UseLocation") ? GetValue(root, "Location") : null,

                // Visual Appearance
                Visible = IsEnabled(root, "VisibleSignatureStamp"),
                EnableGreenTicked = IsEnabled(root, "EnableGreenTicked"),
                FontSize = ParseInt(root, "FontSize", 11),
                FontName = GetValue(root, "FontName", "times-new-roman"),

                //choose position
                UsePosition = IsEnabled(root, "UsePosition"),
                SelectedPosition = GetValue(root, "PositionPreset", "BOTTOM LEFT"),

                // coordinate: 
                UseCoordinate = GetValue(root, "PositionMode") == "coordinate",
                SigX = ParseFloat(root, "CoordinateX1"),
                SigY = ParseFloat(root, "CoordinateY1"),
                SigW = ParseFloat(root, "CoordinateX2") - ParseFloat(root, "CoordinateX1"),
                SigH = ParseFloat(root, "CoordinateY2") - ParseFloat(root, "CoordinateY1"),

                //seach text
                SearchText = GetValue(root, "FindText"),
                UseSearchText = GetValue(root, "PositionMode") == "text",

                SigAllPages = IsEnabled(root, "IsAllPagesSelected"),
                Page = ParseInt(root, "PageNumber", 1),

                // timestamp

                tsaSet = IsEnabled(root, "EnableTimeStamp"),
                tsaUrl = "http://timestamp.digicert.com/",//default value
                NameFromDigitalCertificate = IsEnabled(root, "NameFromDigitalCertificate"),

                //using signing data

                UseSigningDate = IsEnabled(root, "IsSigningDate"),

                Certificate = selectedCert,
                IsAddSubjectDN = IsEnabled(root, "IsAddSubjectDN")
            };
            // custom text
            if (IsEnabled(root, "CustomTextEnabled"))
            {
                // Left unset when CustomTextEnabled is off, so the stamp keeps whatever default
                // PDFSignatureAP gives it.
                stamp.CustomText = GetValue(root, "CustomTextValue");
            }

            // process logo
            var logoPath = GetValue(root, "SignatureLogoPath", null);
            // A configured logo path that does not exist is skipped silently and the stamp has no
            // image.
            if (!string.IsNullOrEmpty(logoPath) && File.Exists(logoPath))
            {
                stamp.SigImage = File.ReadAllBytes(logoPath);
            }

            return stamp;
        }
        /// <summary>
        /// A key that is present but holds JSON null gives the default. A JsonElement string gives
        /// its text, and a number gives its raw text, for example 11 gives "11".
        /// </summary>
        private static string GetValue(Dictionary<string, object> dict, string key, string defaultValue = "")
        {
            if (!dict.ContainsKey(key)) return defaultValue;
            return dict[key]?.ToString() ?? defaultValue;
        }

        /// <summary>
        /// A JsonElement holding anything other than true or false, including the string "true",
        /// makes GetBoolean throw InvalidOperationException. A missing key counts as false.
        /// </summary>
        private static bool IsEnabled(Dictionary<string, object> dict, string key)
        {
            if (dict.ContainsKey(key))
            {
                if (dict[key] is JsonElement el)
                    return el.GetBoolean();
                return Convert.ToBoolean(dict[key]);
            }
            return false;
        }

        /// <summary>
        /// JsonElement.ToString returns the raw number text, so 11 parses but 11.5 or an empty
        /// string throws FormatException and aborts the whole mapping.
        /// </summary>
        private static int ParseInt(Dictionary<string, object> dict, string key, int defaultValue)
        {
            if (!dict.ContainsKey(key) || dict[key] == null) return defaultValue;
            return int.Parse(dict[key].ToString()!);
        }

        /// <summary>
        /// Missing coordinates become 0, so a config with only X1=100 and X2=250 gives SigX 100 and
        /// SigW 150, with SigY and SigH both 0.
        /// </summary>
        private static float ParseFloat(Dictionary<string, object> dict, string key)
        {
            if (!dict.ContainsKey(key) || dict[key] == null) return 0;
            return float.Parse(dict[key].ToString()!);
        }

        /// <summary>
        /// Returns false instead of throwing: a missing source, a failed directory creation or a
        /// failed move is logged and reported only through the return value.
        /// </summary>
        public static bool MoveAndRenameFile(string sourcePath, string destPath, bool overwrite = false)
        {
            try
            {
                if (!File.Exists(sourcePath))
                {
                    LogFactory.Error("Move file error. File not found");
                    return false;
                }

                string? destDir = Path.GetDirectoryName(destPath);
                // For a bare root path, GetDirectoryName returns null. CreateDirectory(null) then
                // throws, and the catch below turns that into false.
                if (!Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }
                File.Move(sourcePath, destPath, overwrite);
                return true;
            }
            catch (Exception ex)
            {
                LogFactory.Error("Move file error: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Keeps the original name when it is free; otherwise it tries "report (1).pdf", "report
        /// (2).pdf" and so on. The destination directory is not created here, so File.Copy throws
        /// if it is missing.
        /// </summary>
        public static void CopyFileWithAutoRename(string sourcePath, string destDirectory)
        {
            if (!File.Exists(sourcePath))
                throw new FileNotFoundException("File Not found!", sourcePath);

            string fileName = Path.GetFileNameWithoutExtension(sourcePath);
            string extension = Path.GetExtension(sourcePath);

            string destPath = Path.Combine(destDirectory, Path.GetFileName(sourcePath));
            int counter = 1;
            while (File.Exists(destPath))
            {
                string newFileName = $"{fileName} ({counter}){extension}";
                destPath = Path.Combine(destDirectory, newFileName);
                counter++;
            }
            File.Copy(sourcePath, destPath);
        }

        /// <summary>
        /// Unlike CopyFileWithAutoRename, a missing source returns quietly and a missing directory
        /// is created. Example: invoice.pdf with suffix "signed" becomes invoice_signed.pdf, then
        /// invoice_signed (1).pdf if that name is taken.
        /// </summary>
        public static void CopyFileWithSuffix(string sourcePath, string destDirectory, string suffix)
        {
            if (!File.Exists(sourcePath)) return;

            if (!Directory.Exists(destDirectory))
                Directory.CreateDirectory(destDirectory);

            string fileNameOnly = Path.GetFileNameWithoutExtension(sourcePath);
            string extension = Path.GetExtension(sourcePath);
            string suffixedName = fileNameOnly + "_" + suffix;

            // if exists signed file => rename file (1), (2)...
            string destPath = Path.Combine(destDirectory, suffixedName + extension);
            int counter = 1;
            while (File.Exists(destPath))
            {
                string newFileName = $"{suffixedName} ({counter}){extension}";
                destPath = Path.Combine(destDirectory, newFileName);
                counter++;
            }
            File.Copy(sourcePath, destPath);
            Console.WriteLine("copy: " + Path.GetFileName(destPath));
        }
        /// <summary>
        /// Only the name and extension of oldFileName are used; its folder is ignored, and the
        /// bytes go to destDirectory with the same collision numbering as CopyFileWithSuffix.
        /// </summary>
        public static void SaveFileWithSuffix(string destDirectory, string oldFileName, Byte[] fileContent, string suffix = "signed")
        {
            if (!Directory.Exists(destDirectory))
                Directory.CreateDirectory(destDirectory);

            string fileNameOnly = Path.GetFileNameWithoutExtension(oldFileName);
            string extension = Path.GetExtension(oldFileName);
            string suffixedName = fileNameOnly + "_" + suffix;

            // if exists signed file => rename file (1), (2)...
            string destPath = Path.Combine(destDirectory, suffixedName + extension);
            int counter = 1;
            while (File.Exists(destPath))
            {
                string newFileName = $"{suffixedName} ({counter}){extension}";
                destPath = Path.Combine(destDirectory, newFileName);
                counter++;
            }
            File.WriteAllBytes(destPath, fileContent);
        }

        /// <summary>
        /// The serial argument is used only on Linux to pick the token certificate. On other
        /// platforms the serial stored in the configuration is used instead.
        /// </summary>
        public static void Sign(string processFile, SecureString userPin, string serial)
        {
            LogFactory.Info("Start auto signing process");
            SigningOptions info = Utils.GetConfigInfo();
            try
            {
                if (!Directory.Exists(info.SourcePath))
                {
                    Directory.CreateDirectory(info.SourcePath);
                }
                if (!Directory.Exists(info.DestinationSignedPath))
                {
                    Directory.CreateDirectory(info.DestinationSignedPath);
                }

                // Failed files are written into the same folder as signed ones; the directory
                // check below then refers to a folder already created above.
                info.FailedFilePath = info.DestinationSignedPath;
                if (!Directory.Exists(info.FailedFilePath))
                {
                    Directory.CreateDirectory(info.FailedFilePath);
                }
                if (string.IsNullOrEmpty(info.SaveOriginalFilePath))
                {
                    // Without a configured originals folder, the originals are kept under
                    // Documents\MiriVo\Original Documents.
                    string saveSignedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MiriVo");
                    info.SaveOriginalFilePath = Path.Combine(saveSignedPath, "Original Documents");
                }


                if (!Directory.Exists(info.SaveOriginalFilePath))
                {
                    Directory.CreateDirectory(info.SaveOriginalFilePath);
                }
                if (!File.Exists(processFile))
                {
                    LogFactory.Error("File to sign not found! Path: " + processFile);
                    return;
                }
                // The backup is taken before any certificate or PIN check, so a copy of the
                // original exists even when signing later fails.
                CopyFileWithAutoRename(processFile, info.SaveOriginalFilePath);

                string destDirectory = Utils.GetFilesFolder();

                CopyFileWithAutoRename(processFile, destDirectory);

                X509Certificate2 cert = null;
                TkCert tkCert = null;


                if (System.Runtime.InteropServices.RuntimeInformation
                    .IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                {
                    //using P11 token to sign
                    List<TkCert> p11listCerts = CertUtils.GetP11Certificates();
                    // The token list is checked through its string form; an empty list stops the
                    // run before any serial lookup.
                    if (CertUtils.GetCertListString(p11listCerts).Count == 0)
                    {
                        throw new Exception("No certificate found!");
                    }

                    tkCert = CertUtils.GetTkCertFromSerial(p11listCerts, serial);
                    if (tkCert == null)
                    {
                        throw new Exception("Not found certificate!");
                    }

                    cert = new X509Certificate2(tkCert.cert);

                    bool pinVerified = false;

                    try
                    {
                        // Any exception from the PIN check is logged and treated as a wrong PIN,
                        // so the caller sees "Invalid PIN!" either way.
                        pinVerified = new TokenHandle().CheckUserPIN(userPin, tkCert);
                    }
                    catch (Exception ex)
                    {
                        LogFactory.Error(ex.Message);
                    }

                    if (!pinVerified)
                    {
                        LogFactory.Error("Invalid PIN!");
                        throw new Exception("Invalid PIN!");
                    }
                    // The verified PIN is kept on the token certificate object, which is handed to
                    // SignAdvanced later.
                    tkCert.tkPinSecure = userPin;
                }
                else
                {
                    cert = CertUtils.SelectCertificate(info.SelectedCertificateSerial);
                    if (cert == null)
                    {
                        throw new Exception("Please select certificate!");
                    }
                }

                if (cert == null)
                {
                    throw new Exception("Please select certificate!");
                }
                //check certificate before sign
                if (CertUtils.checkCert(cert, info.IncludeRevocationStatus, out string errMessage) == CertUtils.ERROR)
                {
                    throw new Exception(errMessage);
                }

                // The configuration is read a second time. This copy supplies stamp visibility and
                // the file suffix, while info supplies folders and pages.
                SigningOptions signOptions = Utils.GetConfigInfo();

                LogFactory.Info("Selected signature configuration: " + Newtonsoft.Json.JsonConvert.SerializeObject(signOptions));

                var sigAppearance = Utils.GetPdfSigConfig(cert);
                if (sigAppearance == null)
                {
                    throw new Exception("Please select signature configuration!");
                }
                // Visibility from the options overrides whatever GetPdfSigConfig put in the
                // appearance.
                sigAppearance.Visible = signOptions.VisibleSignatureStamp;



                // The flags are tested in a fixed order: first page, last page, all pages, listed
                // pages, then page 1 as the default. The last-page choice is stored as -1, and all
                // pages leaves the list empty and sets SigAllPages instead.
                List<int> sigPages = new List<int>();
                if (info.IsFirstPageSelected)
                {
                    sigPages.Add(1);
                }
                else if (info.IsLastPageSelected)
                {
                    sigPages.Add(-1);
                }
                else if (info.IsAllPagesSelected)
                {
                    sigAppearance.SigAllPages = true;
                }
                else if (info.IsPageNumberSelected)
                {
                    try
                    {
                        // Example: "1,3-5" gives [1, 3, 4, 5]. A reversed range such as "5-3" adds
                        // nothing, repeats are kept, and any bad number aborts the run with the
                        // message below.
                        var pageItems = info.PageNumber.Split(',');
                        foreach (var pageItem in pageItems)
                        {
                            if (pageItem.Contains("-"))
                            {
                                var rangeBounds = pageItem.Split("-");
                                int start = int.Parse(rangeBounds[0]);
                                int end = int.Parse(rangeBounds[1]);
                                for (int pageNumber = start; pageNumber <= end; pageNumber++)
                                {
                                    sigPages.Add(pageNumber);
                                }
                            }
                            else
                            {
                                sigPages.Add(int.Parse(pageItem));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogFactory.Error("Parse pages error. Ex: " + ex.Message);
                        throw new Exception("Unable to parse page information. Please check again!");
                    }

                }
                else
                {
                    sigPages.Add(1);
                }

                PDFSigner objSig = new PDFSigner();

                var parser = new X509CertificateParser();
                // The chain holds only the signing certificate itself, converted to its
                // BouncyCastle form.
                var certChain = new[] { parser.ReadCertificate(cert.RawData) };

                byte[] signed = objSig.SignAdvanced(processFile, sigAppearance, cert, certChain, sigPages, tkCert, info.LockedAfterSigned);
                // A null result means the signer produced nothing. The input is moved to
                // "<name>_failed.pdf" in the signed folder, replacing any earlier failed file, and
                // the run fails.
                if (signed == null)
                {
                    string failedFilePath = Path.Combine(info.DestinationSignedPath, Path.GetFileNameWithoutExtension(processFile)) + "_failed.pdf";
                    MoveAndRenameFile(processFile, failedFilePath, true);
                    throw new Exception("The signer returned no signed document.");
                }
                else // signed success!
                {
                    // An empty suffix in the configuration falls back to "signed", giving names
                    // like contract_signed.pdf.
                    if (string.IsNullOrEmpty(signOptions.AddSuffix))
                    {
                        signOptions.AddSuffix = "signed";
                    }
                    if (info.IncludeRevocationStatus)
                    {
                        PdfLtvEnabling objLtv = new PdfLtvEnabling();
                        // The LTV step works on the signed bytes in memory, so only the
                        // LTV-enabled version is written to disk.
                        byte[] signedLtv = objLtv.enableLtv(signed);
                        SaveFileWithSuffix(info.DestinationSignedPath, Path.GetFileName(processFile), signedLtv, signOptions.AddSuffix);
                    }
                    else
                    {
                        SaveFileWithSuffix(info.DestinationSignedPath, Path.GetFileName(processFile), signed, signOptions.AddSuffix);
                    }

                    // remove the source file after saving the signed copy
                    File.Delete(processFile);
                }
                LogFactory.Info("Signing successfully!");

            }
            catch (Exception ex)
            {
                // Every failure is rethrown as a plain Exception with a prefixed message; only the
                // message text of the inner error is carried over.
                throw new Exception("Signing Failed. Error: " + ex.Message);

            }
            finally
            {
                try
                {
                    // Runs after success, failure and exceptions alike. If the input still exists,
                    // for example after an exception before the delete, it is moved to the
                    // "_failed" name; otherwise MoveAndRenameFile only logs and returns false.
                    string failedFilePath = Path.Combine(info.DestinationSignedPath, Path.GetFileNameWithoutExtension(processFile)) + "_failed.pdf";
                    MoveAndRenameFile(processFile, failedFilePath, true);
                }
                catch { }
            }
        }

    }
}
