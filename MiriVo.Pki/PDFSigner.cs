/*
 * Produces signed PDF bytes. SignAdvanced turns the page choice into a page list and reads the
 * file. Sign then opens a PdfStamper over a temporary file, lays out and styles the visible box
 * through SetSigPosition and SetSigText, and hands the cryptographic step to SetSigCryptoFromX509.
 * That method runs a detached CAdES signature through MyExternalSignature, which hashes with
 * SHA-256 and signs either through a PKCS#11 library on Linux or with a Windows store key on an
 * STA thread. After signing, Sign may append DSS validation data and a document time-stamp,
 * depending on the PAdES level. The instance keeps the certificate, the box corners and the page
 * in fields that each call overwrites.
 */
using Org.BouncyCastle.X509;
using pdfitool.text.pdf;
using pdfitool.text.pdf.security;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using MiriVo.Pki.ades;
using MiriVo.Pki.pdf;
using System.Linq;

namespace MiriVo.Pki
{
    /// <summary>
    /// Per-call state lives in fields. SetSigPosition writes the box corners and the page, and
    /// SignAdvanced and Sign write the certificate, so calls on one instance depend on each other's
    /// order.
    /// </summary>
    public class PDFSigner
    {
        /// <summary>
        /// Fallback stamp text, used by GetDisplayText when no other line was produced. {0} takes
        /// the certificate CN and {1} the signing time, as year.month.day and 24-hour
        /// hours:minutes:seconds.
        /// </summary>
        private const string SigTextFormat = "Digitally signed by: {0} \r\nDate: {1:yyyy.MM.dd HH:mm:ss}";
        /// <summary>
        /// These four fields are the corners of the signature box in PDF points from the page's
        /// lower-left corner: (llx, lly) is lower-left and (urx, ury) is upper-right.
        /// SetSigPosition sets them and then places the visible field with them.
        /// </summary>
        private float lly;
        private float llx;
        private float ury;
        private float urx;

        /// <summary>
        /// This is the page that receives the visible field. It starts at 1 and is overwritten from
        /// the options in SetSigPosition, so it keeps the last call's page.
        /// </summary>
        private int page = 1;
        /// <summary>
        /// Holds the certificate from the latest SignAdvanced or Sign call. SetSigCryptoFromX509
        /// hands it to the external signature as the Windows signing certificate.
        /// </summary>
        private X509Certificate2 cert;

        // Bundled Vietnamese-capable font used whenever a selected font family is not
        // installed on this machine.
        public const string BundledFontName = "Be Vietnam Pro";
        /// <summary>
        /// The path is resolved against the application base directory, so the font must ship in a
        /// fonts folder next to the binaries. ResolveSignatureFont loads it whenever no suitable
        /// installed font is found.
        /// </summary>
        private static readonly string BundledFontFile = System.IO.Path.Combine(
            System.AppContext.BaseDirectory, "fonts", "be-vietnam-pro-regular.ttf");

        /// <summary>
        /// Turns the page choice into a concrete page list and passes the whole file as bytes to
        /// Sign. With SigAllPages, pages 1..N are listed and Sign is told to sign all pages.
        /// Otherwise each requested page is kept and -1 stands for the last page. For a 5-page
        /// file, listPages {2, -1} becomes {2, 5}, and a null or empty list falls back to page 1.
        /// </summary>
        public byte[] SignAdvanced(String filePath, PDFSignatureAP sigAP, X509Certificate2 card, Org.BouncyCastle.X509.X509Certificate[] chain,
            List<int> listPages, TkCert p11Cert, bool isLockedAfterSigned = false)
        {
            // The certificate is stored first, so every later step on this instance sees the
            // current one.
            this.cert = card;
            byte[] byteArray = null;

            // An image-based appearance (Text + Ảnh / Chỉ Ảnh) with no image loaded would sign with
            // an invisible box.
            bool needsImage = sigAP.SignStampType == "Graphic" || sigAP.SignStampType == "Graphic and Description";
            // The image is checked up front by actually parsing it with Image.GetInstance. An
            // empty or unreadable byte array therefore stops signing before any output is written.
            // A parse error is logged and then reported through the same exception as a missing
            // image.
            if (sigAP.Visible && needsImage)
            {
                bool hasImage = false;
                try { hasImage = sigAP.SigImage != null && sigAP.SigImage.Length > 0 && Image.GetInstance(sigAP.SigImage) != null; }
                catch (Exception ex) { LogFactory.Error("Signature image could not be read: " + ex.Message); }
                if (!hasImage)
                    throw new Exception("Kiểu hiển thị chữ ký có ảnh (\"Text + Ảnh\" hoặc \"Chỉ Ảnh\") nhưng chưa có ảnh chữ ký hợp lệ. Hãy chọn ảnh chữ ký hoặc đổi sang \"Chỉ Text\".");
            }

            if (sigAP.SigAllPages)
            {
                // This reader is opened only to count pages and is closed at once. Sign opens its
                // own reader over the bytes read below.
                PdfReader reader = new PdfReader(filePath);
                int numOfPages = reader.NumberOfPages;
                reader.Close();

                byte[] input = System.IO.File.ReadAllBytes(filePath);

                List<int> sPages = new List<int>();
                for (int i = 1; i <= numOfPages; i++)
                {
                    sPages.Add(i);
                }

                byteArray = Sign(input, sigAP, sPages, card, chain, p11Cert, true, isLockedAfterSigned);
            }
            else
            {
                PdfReader reader = new PdfReader(filePath);
                int numOfPages = reader.NumberOfPages;
                reader.Close();

                List<int> sPages = new List<int>();

                if (listPages != null)
                {
                    for (int i = 0; i < listPages.Count; i++)
                    {
                        // Only the upper bound is checked here; -1 is handled by the next branch.
                        if (listPages[i] > numOfPages)
                        {
                            throw new Exception($"Trang đặt chữ ký ({listPages[i]}) không tồn tại — tài liệu chỉ có {numOfPages} trang. Hãy chọn lại trang đặt chữ ký.");
                        }
                        else if (listPages[i] == -1)
                        {
                            // For example, -1 on a 7-page document adds page 7.
                            sPages.Add(numOfPages);
                        }
                        else
                        {
                            sPages.Add(listPages[i]);
                        }
                    }
                }
                // This guarantees Sign gets at least one page, since Sign reads pages[0]
                // unconditionally.
                if (sPages.Count == 0)
                {
                    sPages.Add(1);
                }

                byte[] input = System.IO.File.ReadAllBytes(filePath);
                byteArray = Sign(input, sigAP, sPages, card, chain, p11Cert, false, isLockedAfterSigned);
            }
            return byteArray;
        }

        /// <summary>
        /// Performs one signing pass over in-memory PDF bytes and returns the signed bytes. The
        /// first entry of pages becomes the stamp page in sigAP. The stamper writes to a uniquely
        /// named temporary file, which is read back and then deleted in finally. The optional LT
        /// and LTA steps post-process the bytes read back. Any exception reaches the caller only
        /// after the reader has been closed and the temp file removal tried.
        /// </summary>
        public byte[] Sign(byte[] input, PDFSignatureAP sigAP, List<int> pages, X509Certificate2 card, Org.BouncyCastle.X509.X509Certificate[] chain, TkCert p11Cert, bool isSignAllPages, bool isLockedAfterSigned)
        {
            // The PAdES level follows the profile. Levels that need a time-stamp embed an
            // RFC 3161 signature time-stamp from the configured TSA; other levels sign without one.
            AdesLevel padesLevel = sigAP.EffectivePadesLevel();
            // This is checked before anything is opened. A level that needs a timestamp but has no
            // TSA URL fails immediately, with a message naming the level.
            if (AdesLevels.NeedsTimestamp(padesLevel) && string.IsNullOrWhiteSpace(sigAP.tsaUrl))
                throw new InvalidOperationException("PAdES-" + AdesLevels.Name(padesLevel) + " cần dấu thời gian: hãy bật \"Timestamp (TSA)\" và nhập địa chỉ máy chủ TSA, hoặc chọn mức PAdES-B-B.");
            // Levels that need no timestamp get null here, so SetSigCryptoFromX509 creates no TSA
            // client even if a URL is configured.
            string effectiveTsaUrl = AdesLevels.NeedsTimestamp(padesLevel) ? sigAP.tsaUrl : null;

            this.cert = card;
            PdfReader reader = null;

            // This changes the caller's options object. SetSigPosition reads this Page both for
            // the page size and for the page that receives the field.
            sigAP.Page = pages[0];

            try
            {
                reader = new PdfReader(new System.IO.MemoryStream(input));
            }
            catch (Exception ex)
            {
                throw ex;
            }


            // A GUID name keeps repeated or concurrent runs from writing to the same temporary
            // file.
            string tempFilePath = System.IO.Path.GetTempPath() + Guid.NewGuid().ToString() + ".pdf";

            try
            {
                System.Console.WriteLine(tempFilePath);
                using (var outputStream = new System.IO.FileStream(tempFilePath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    // The last argument is the inverse of isLockedAfterSigned, so locked and
                    // unlocked signings open the stamper differently. The stamper and the stream
                    // must both be disposed before the file is read back, which the nested using
                    // blocks ensure.
                    using (PdfStamper stamper = PdfStamper.CreateSignature(reader, outputStream, '\0', null, !isLockedAfterSigned))
                    {
                        PdfSignatureAppearance sigAppearance = stamper.SignatureAppearance;
                        if (!string.IsNullOrEmpty(sigAP.SigReason))
                        {
                            sigAppearance.Reason = sigAP.SigReason;
                        }
                        if (!string.IsNullOrEmpty(sigAP.SigLocation))
                        {
                            sigAppearance.Location = sigAP.SigLocation;
                        }

                        if (isLockedAfterSigned)
                        {
                            // Certifies the document with form filling still allowed. Later
                            // changes other than filling in fields break the certification.
                            sigAppearance.CertificationLevel = PdfSignatureAppearance.CERTIFIED_FORM_FILLING;
                        }

                        // This text is computed here only to size the box, since SetSigPosition
                        // counts its lines. SetSigText builds the displayed text again with its
                        // own timestamp.
                        string sigDisplayText = GetDisplayText(sigAP, DateTime.Now, chain);
                        // Only draw a signature box when the visible option is on.
                        if (sigAP.Visible)
                        {
                            // The field name starts from the first page, for example sig_3, and
                            // SetSigPosition appends a GUID to make it unique.
                            SetSigPosition(input, sigDisplayText, reader, sigAppearance, sigAP, "sig_" + pages[0].ToString(), pages, isSignAllPages);
                            SetSigText(sigAppearance, chain, sigAP);
                        }
                        // Runs for visible and invisible signatures alike. It must come after the
                        // reason, location, certification level and appearance are set, because
                        // the signature covers what the stamper writes.
                        SetSigCryptoFromX509(sigAppearance, card, chain, "SHA-256", effectiveTsaUrl, sigAP.tsaUser, sigAP.tsaPass, p11Cert);
                    }
                }

                // Read only after both using blocks have closed the stream, so the file holds the
                // finished signed PDF.
                byte[] result = System.IO.File.ReadAllBytes(tempFilePath);

                // PAdES-LT: embed the DSS validation data (CA certs + OCSP/CRL) so the signature
                // remains valid offline / after the signing certificate expires.
                if (AdesLevels.NeedsValidationData(padesLevel))
                {
                    result = PadesBaseline.AddDss(result, null, true);
                }

                // PAdES-LTA: add a document time-stamp over everything.
                if (padesLevel == AdesLevel.BLTA)
                {
                    // Applied last, so the document time-stamp covers the signature and any
                    // validation data added above.
                    result = PadesBaseline.AddDocumentTimestamp(result, CreateTsaClient(sigAP.tsaUrl, sigAP.tsaUser, sigAP.tsaPass));
                }

                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The reader is closed on success and on failure alike.
                if (reader != null)
                {
                    reader.Close();
                }
                // Deletion errors are swallowed, so they cannot replace the returned result or the
                // exception already in flight.
                try { System.IO.File.Delete(tempFilePath); } catch { /* best-effort cleanup */ }
            }
        }

        /// <summary>
        /// Computes the signature rectangle into the instance fields and registers the visible
        /// field. There are three modes: explicit coordinates, one of six named positions sized
        /// from the text, or a fixed default box. With isSignAllPages, only the first page's view
        /// is listed and IsVisibleAllPages is set instead of listing every page.
        /// </summary>
        private void SetSigPosition(byte[] input, string sigDisplayText, PdfReader reader, PdfSignatureAppearance sigAppearance, PDFSignatureAP pdfOption, string fieldName, List<int> pages, bool isSignAllPages)
        {
            // Each signature needs a unique signature-field name — reusing one name across
            // repeated signings of the same document overwrites the earlier place-holder
            // instead of adding a new signature field. The display name (sigDisplayText)
            // is preserved; only the internal AcroForm field key is made unique.
            fieldName = fieldName + "_" + Guid.NewGuid().ToString("N");

            // pdfOption.Page was set by Sign from pages[0]. When the options are null, the page
            // left by the previous call is used.
            Rectangle pSize = reader.GetPageSize(pdfOption != null ? pdfOption.Page : page);

            float width = pSize.Width;
            float height = pSize.Height;



            if (pdfOption != null)
            {
                page = pdfOption.Page;
                if (pdfOption.UseCoordinate)
                {
                    // Coordinates are taken as given. For example, SigX 100, SigY 50, SigW 200 and
                    // SigH 60 give the box (100,50)-(300,110), with no check against the page
                    // size.
                    llx = pdfOption.SigX;
                    lly = pdfOption.SigY;
                    urx = llx + pdfOption.SigW;
                    ury = lly + pdfOption.SigH;
                    page = pdfOption.Page;
                }
                else if (pdfOption.UsePosition)
                {
                    // These are the sizes used when no text width can be measured, for instance
                    // when the font fails to load.
                    float sigW = 150;
                    float sigH = 100;

                    // maxLine ends up as the longest of the contact, the custom text and a sample
                    // date, and that line decides the box width.
                    string maxLine = "";

                    if (!string.IsNullOrEmpty(pdfOption.SigContact))
                    {
                        maxLine = pdfOption.SigContact;
                    }
                    if (!string.IsNullOrEmpty(pdfOption.CustomText))
                    {
                        maxLine = (maxLine == null) ? pdfOption.CustomText : (maxLine.Length < pdfOption.CustomText.Length ? pdfOption.CustomText : maxLine);
                    }
                    if (pdfOption.UseSigningDate)
                    {
                        // The sample always uses the fixed 19-character dd/MM/yyyy HH:mm:ss
                        // pattern, even though GetDisplayText may format the date with DateFormat.
                        string signedDate = System.DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                        maxLine = maxLine.Length < signedDate.Length ? signedDate : maxLine;
                    }


                    if (maxLine != null)
                    {
                        try
                        {
                            BaseFont _bf = ResolveSignatureFont(pdfOption.FontName);
                            Font f = new Font(_bf, pdfOption.FontSize);

                            // Width in points of maxLine at the chosen size. The box becomes that
                            // width plus 10, so a line measuring 150 points gives sigW 160.
                            float lineWidth = f.GetCalculatedBaseFont(true).GetWidthPoint(maxLine, pdfOption.FontSize);
                            // The stamp's own lines add label prefixes, the name and the subject,
                            // so the widest of them counts as well.
                            foreach (string textLine in sigDisplayText.Split('\n'))
                                lineWidth = Math.Max(lineWidth, f.GetCalculatedBaseFont(true).GetWidthPoint(textLine, pdfOption.FontSize));

                            _bf.GetWidthPoint(maxLine, pdfOption.FontSize);

                            sigW = lineWidth + 10;

                            // Line height is taken as the font size itself. For example, a
                            // three-line display text at size 10 gives sigH = 3 * 10 + 10 = 40.
                            float lineHeight = pdfOption.FontSize;
                            sigH = (sigDisplayText.Split('\n').Length * lineHeight) + 10; // + 10: bottom padding so the last line isn't clipped by the box edge
                        }
                        catch (Exception ex)
                        {
                            // A measuring failure is only logged, and the box keeps the 150 by 100
                            // default.
                            LogFactory.Error(ex);
                        }
                    }

                    // Named positions keep a 10-point margin from the page edges of the stamp
                    // page. For example, BOTTOM RIGHT on a 595-point-wide page with sigW 160 puts
                    // llx at 425, so the box spans 425..585, and its top is at 10 + sigH + 10.
                    if (pdfOption.SelectedPosition.Equals("BOTTOM RIGHT"))
                    {
                        llx = width - sigW - 10;
                        lly = 10;

                        urx = llx + sigW;
                        ury = lly + sigH + 10;
                    }
                    else if (pdfOption.SelectedPosition.Equals("BOTTOM LEFT"))
                    {
                        // BOTTOM LEFT starts at the margin and adds 10 extra points to both the
                        // width and the height of the box.
                        llx = 10;
                        lly = 10;

                        urx = llx + sigW + 10;
                        ury = lly + sigH + 10;
                    }
                    else if (pdfOption.SelectedPosition.Equals("BOTTOM CENTER"))
                    {
                        // BOTTOM CENTER centres sigW on the page, then widens the right edge by 10
                        // more points.
                        llx = width / 2 - sigW / 2;
                        lly = 10;

                        urx = llx + sigW + 10;
                        ury = lly + sigH + 10;
                    }
                    else if (pdfOption.SelectedPosition.Equals("TOP RIGHT"))
                    {
                        // Top positions anchor the box's top edge 10 points below the top of the
                        // page, with no extra height added.
                        llx = width - sigW - 10;
                        lly = height - sigH - 10;

                        urx = llx + sigW;
                        ury = lly + sigH;
                    }
                    else if (pdfOption.SelectedPosition.Equals("TOP LEFT"))
                    {
                        llx = 10;
                        lly = height - sigH - 10;

                        urx = llx + sigW + 10;
                        ury = lly + sigH;
                    }
                    else
                    {
                        // Any other value lands here and is placed at the top, centred
                        // horizontally. This includes TOP CENTER and any unrecognised name.
                        llx = width / 2 - sigW / 2;
                        lly = height - sigH - 10;

                        urx = llx + sigW + 10;
                        ury = lly + sigH;
                    }
                }
                else
                {
                    // With neither coordinates nor a named position, the box is fixed from (10,10)
                    // to (150,100), whatever the page size or text.
                    llx = 10;
                    lly = 10;

                    urx = 150;
                    ury = 100;
                }
            }
            try
            {
                LogFactory.Info($"{llx} - {lly} - {urx} - {ury}");
                List<PdfSignatureAppearance.SignatureView> lsSig = new List<PdfSignatureAppearance.SignatureView>();
                // Each requested page gets one view with the same rectangle. With isSignAllPages,
                // the loop stops after the first page.
                foreach (int p in pages)
                {
                    lsSig.Add(new PdfSignatureAppearance.SignatureView { Page = p, Rectangle = $"{llx},{lly},{urx},{ury}" });

                    if (isSignAllPages)
                    {
                        break;
                    }
                }
                sigAppearance.IsVisibleAllPages = isSignAllPages;
                sigAppearance.Signatures = lsSig;

                // The field itself goes on the single page held in the page field, using the
                // computed rectangle and the unique name.
                sigAppearance.SetVisibleSignature(new Rectangle(llx, lly, urx, ury), page, fieldName);
            }
            catch (Exception ex)
            {
                LogFactory.Error(ex);
                throw ex;
            }
        }

        // Resolve how the certificate user's name is rendered in the signature stamp:
        //   1. If the selected family is installed on this machine and covers the Vietnamese
        //      glyphs, embed that system font (Identity-H).
        //   2. Otherwise fall back to the bundled Unicode font.
        public static BaseFont ResolveSignatureFont(string fontName)
        {
            // Makes the legacy code-page encodings available to .NET, which does not provide them
            // by default. This runs on every call.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

            // A blank name, or the bundled family's own name in any case, skips the system lookup
            // and goes straight to the bundled file.
            if (!string.IsNullOrWhiteSpace(fontName) && !fontName.Equals(BundledFontName, StringComparison.OrdinalIgnoreCase))
            {
                string sysPath = FindInstalledFontFile(fontName);
                if (sysPath != null)
                {
                    try
                    {
                        // Only trust system fonts that actually contain the Vietnamese glyphs
                        // (otherwise the name collapses into boxes).
                        BaseFont fromSystem = BaseFont.CreateFont(sysPath, "Identity-H", true);
                        // These three characters serve as a probe for Vietnamese coverage. A font
                        // missing any of them falls through to the bundled font.
                        if (fromSystem.CharExists('ệ') && fromSystem.CharExists('ư') && fromSystem.CharExists('Đ'))
                            return fromSystem;
                        LogFactory.Info($"Font '{fontName}' has no Vietnamese glyphs; using {BundledFontName}.");
                    }
                    catch (Exception ex)
                    {
                        LogFactory.Error($"Font '{fontName}' ({sysPath}) could not be loaded: {ex.Message}");
                    }
                }
                else
                {
                    LogFactory.Info($"Font '{fontName}' is not installed; using {BundledFontName}.");
                }
            }

            // Every fallback path ends here, and the bundled file is embedded with Identity-H just
            // like a system font.
            return BaseFont.CreateFont(BundledFontFile, "Identity-H", true);
        }

        // Locate the font file backing an installed font family.
        private static string FindInstalledFontFile(string family)
        {
            // The lookup reads the Windows font registry, so every other OS gets null and uses the
            // bundled font.
            if (!OperatingSystem.IsWindows()) return null;
            // Registry value names carry a type suffix. For example, the family Arial is tried as
            // "Arial (TrueType)", then "Arial (OpenType)", then plain "Arial".
            string[] suffixes = { " (TrueType)", " (OpenType)", "" };

            // Machine-wide fonts are checked before per-user fonts. Each entry pairs a registry
            // root with the folder that relative file names are resolved against.
            foreach (var hive in new[]
            {
                (Microsoft.Win32.Registry.LocalMachine, Environment.GetFolderPath(Environment.SpecialFolder.Fonts)),
                (Microsoft.Win32.Registry.CurrentUser, System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts")),
            })
            {
                try
                {
                    using var key = hive.Item1.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts");
                    if (key == null) continue;
                    foreach (string suffix in suffixes)
                    {
                        // Missing, non-string or empty values are skipped, and the next suffix is
                        // tried.
                        if (key.GetValue(family + suffix) is not string value || string.IsNullOrEmpty(value)) continue;
                        string path = System.IO.Path.IsPathRooted(value)
                            ? value : System.IO.Path.Combine(hive.Item2, value);
                        // The first existing file wins. A .ttc collection gets ",0" appended to
                        // select the first font in the collection.
                        if (System.IO.File.Exists(path))
                            return path.EndsWith(".ttc", StringComparison.OrdinalIgnoreCase) ? path + ",0" : path;
                    }
                }
                catch (Exception ex)
                {
                    // A registry error in one hive is logged, and the next hive is still tried.
                    LogFactory.Error("Font lookup for '" + family + "' failed: " + ex.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns fontName unchanged on every path. On Windows it also registers the code-page
        /// provider.
        /// </summary>
        private static string GetFont(string fontName)
        {
            try
            {
                if (Utils.isWindows())
                {
                    System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                    return fontName;
                }

                return fontName;  
            }
            catch
            {
            }
            return fontName;
        }

        /// <summary>
        /// Builds the stamp text as newline-separated lines in a fixed order: contact, certificate
        /// name, location, reason, custom text, date, full subject. Labels are Vietnamese when
        /// Language is "vi" in any case, and English otherwise. When every part is empty, it falls
        /// back to SigTextFormat with the CN. chain[0] must be the signer certificate.
        /// </summary>
        private string GetDisplayText(PDFSignatureAP pdfSigOptions, System.DateTime signedOn, IList<Org.BouncyCastle.X509.X509Certificate> chain)
        {
            if (pdfSigOptions.NameFromDigitalCertificate)
            {
                // The CN is written back into the caller's options as SubjectDN, so the later call
                // from SetSigText sees the same value.
                pdfSigOptions.SubjectDN = PdfPKCS7.GetSubjectFields(chain[0]).GetField("CN");
            }

            string sigText = "";
            bool vi = string.Equals(pdfSigOptions.Language, "vi", StringComparison.OrdinalIgnoreCase);
            string pfxSignBy = vi ? "Ký bởi: " : "Digitally Signed by: ";
            string pfxLocation = vi ? "Địa điểm: " : "Location: ";
            string pfxReason = vi ? "Lý do: " : "Reason: ";
            string pfxDate = vi ? "Ngày ký: " : "Date: ";

            // Each part either starts the text or is appended after a newline, so no leading blank
            // line appears. For example, contact A and reason B give "Digitally Signed by:
            // A\nReason: B" in English.
            if (!string.IsNullOrEmpty(pdfSigOptions.SigContact))
            {
                sigText = string.IsNullOrEmpty(sigText) ? pfxSignBy + pdfSigOptions.SigContact : sigText + "\n" + pfxSignBy + pdfSigOptions.SigContact;
            }
            if (!string.IsNullOrEmpty(pdfSigOptions.SubjectDN))
            {
                sigText = string.IsNullOrEmpty(sigText) ? pdfSigOptions.SubjectDN : sigText + "\n" + pdfSigOptions.SubjectDN;
            }
            if (!string.IsNullOrEmpty(pdfSigOptions.SigLocation))
            {
                sigText = string.IsNullOrEmpty(sigText) ? pfxLocation + pdfSigOptions.SigLocation : sigText + "\n" + pfxLocation + pdfSigOptions.SigLocation;
            }
            if (!string.IsNullOrEmpty(pdfSigOptions.SigReason))
            {
                sigText = string.IsNullOrEmpty(sigText) ? pfxReason + pdfSigOptions.SigReason : sigText + "\n" + pfxReason + pdfSigOptions.SigReason;
            }
            if (!string.IsNullOrEmpty(pdfSigOptions.CustomText))
            {
                sigText = string.IsNullOrEmpty(sigText) ? pdfSigOptions.CustomText : sigText + "\n" + pdfSigOptions.CustomText;
            }
            if (pdfSigOptions.UseSigningDate)
            {
                // This is the default pattern. It is replaced by the DateFormat result unless
                // formatting with DateFormat throws.
                string signDateFormat = signedOn.ToString("dd/MM/yyyy HH:mm:ss");

                try
                {
                    signDateFormat = signedOn.ToString(pdfSigOptions.DateFormat);
                }
                catch
                {

                }

                sigText = string.IsNullOrEmpty(sigText) ? pfxDate + signDateFormat : sigText + "\n" + pfxDate + signDateFormat;
            }
            if (pdfSigOptions.IsAddSubjectDN)
            {
                try
                {
                    // The BouncyCastle certificate is converted through its encoded bytes to get
                    // .NET's full X.500 subject string. A failure is logged and the part is
                    // omitted.
                    X509Certificate2 objX509Certificate2 = new X509Certificate2(chain[0].GetEncoded());

                    string Contact = objX509Certificate2.Subject;

                    sigText = string.IsNullOrEmpty(sigText) ? Contact : sigText + "\n" + Contact;
                }
                catch (Exception ex)
                {
                    LogFactory.Error("Get subject DN err: " + ex);
                }

            }

            //If the sigtext does not contain any text, the signature shows the CN and the date signed.
            if (string.IsNullOrEmpty(sigText))
            {
                // The fallback uses the signer certificate's CN and the same signedOn passed in.
                string cn = PdfPKCS7.GetSubjectFields(chain[0]).GetField("CN");
                sigText = string.Format(SigTextFormat, cn, signedOn);
            }

            return sigText;
        }

        /// <summary>
        /// Applies the text, font, rendering mode and image to the appearance. SignDate is set to
        /// the same moment used for the stamp text, so both carry one time. SignStampType values
        /// other than the four handled leave the rendering mode unchanged.
        /// </summary>
        private void SetSigText(PdfSignatureAppearance sigAppearance, IList<Org.BouncyCastle.X509.X509Certificate> chain, PDFSignatureAP pdfOption)
        {
            DateTime signedOn = DateTime.Now;
            sigAppearance.SignDate = signedOn;

            string sigDisplayText = GetDisplayText(pdfOption, signedOn, chain);

            // Helvetica at 10 points is kept only if ResolveSignatureFont throws. The size is
            // replaced by FontSize either way.
            Font myFont = FontFactory.GetFont("Helvetica", 10, BaseColor.BLACK);

            try
            {
                myFont = new Font(ResolveSignatureFont(pdfOption.FontName), pdfOption.FontSize);
            }
            catch (Exception ex)
            {
                LogFactory.Error("Font '" + pdfOption.FontName + "' ex." + ex.Message);

            }
            myFont.Size = pdfOption.FontSize;
            sigAppearance.Layer2Font = myFont;
            sigAppearance.Layer2Text = sigDisplayText;
            Image img = null;
            bool useImg = false;

            // Mode strings must match exactly, since Equals is case-sensitive. Description mode
            // also switches the visible type to the custom template.
            if (pdfOption.SignStampType.Equals("Description"))
            {
                sigAppearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;
                sigAppearance.VisibleType = PdfSignatureAppearance.RenderMode.CUSTOM_TEMPLATE;
            }
            else if (pdfOption.SignStampType.Equals("Name and Description"))
            {
                sigAppearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.NAME_AND_DESCRIPTION;
            }
            else if (pdfOption.SignStampType.Equals("Graphic"))
            {
                sigAppearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC;
                sigAppearance.VisibleType = PdfSignatureAppearance.RenderMode.CUSTOM_IMAGE;
                useImg = true;
            }
            else if (pdfOption.SignStampType.Equals("Graphic and Description"))
            {
                sigAppearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;
                sigAppearance.VisibleType = PdfSignatureAppearance.RenderMode.DEFAULT;
                useImg = true;
            }

            // Sign can be called without SignAdvanced's image check. A missing or unreadable image
            // is logged here and leaves SignatureGraphic null.
            if (useImg)
            {
                try
                {
                    img = Image.GetInstance(pdfOption.SigImage);
                }
                catch (Exception ex)
                {
                    LogFactory.Error("Signature image could not be read: " + ex.Message);
                }

                sigAppearance.SignatureGraphic = img;

                if (img == null)
                {
                    // With no image, the graphic modes fall back to text-only DESCRIPTION, so the
                    // box still shows the text.
                    if (sigAppearance.SignatureRenderingMode == PdfSignatureAppearance.RenderingMode.GRAPHIC ||
                        sigAppearance.SignatureRenderingMode == PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION)
                    {
                        sigAppearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;
                    }
                }
            }

            // Acro6Layers is the inverse of EnableGreenTicked, so turning that option on sets
            // Acro6Layers to false.
            sigAppearance.Acro6Layers = !pdfOption.EnableGreenTicked;
        }

        // Shared TSA client factory for every PDF signing path.
        internal static pdfitool.text.pdf.security.TSAClientBouncyCastle CreateTsaClient(string url, string user, string pass)
        {
            // Every signing and time-stamping path builds its client here, so all requests use the
            // same size setting and the SHA-256 digest.
            return new pdfitool.text.pdf.security.TSAClientBouncyCastle(url, user, pass, 16384, "SHA-256");
        }

        /// <summary>
        /// Wires the external signer into a detached CAdES signature. The chain handed to the
        /// signing call holds only the signer certificate, parsed from cert's raw bytes. A TSA
        /// client is created only for a non-empty URL. The method returns 1 once signing returns,
        /// and errors propagate to Sign.
        /// </summary>
        private int SetSigCryptoFromX509(PdfSignatureAppearance sigAppearance, X509Certificate2 cert, Org.BouncyCastle.X509.X509Certificate[] chain, string HashAlgorithm, string tsaUrl, string tsaUsername, string tsaPassword, TkCert p11Cert)
        {
            try
            {
                var chainList = new System.Collections.Generic.List<Org.BouncyCastle.X509.X509Certificate>();

                // Convert to BouncyCastle
                var parser = new X509CertificateParser();
                MyExternalSignature externalSignature = new MyExternalSignature();
                // The instance's certificate is used here. Sign set it to the same card that is
                // passed in as cert.
                externalSignature.cert = this.cert;
                externalSignature.p11Cert = p11Cert;

                // RawData is the DER encoding, so the parser yields the BouncyCastle form that the
                // signing call takes.
                chainList.Add(parser.ReadCertificate(cert.RawData));
                ITSAClient tsa = null;
                if (!string.IsNullOrEmpty(tsaUrl))
                {
                    tsa = PDFSigner.CreateTsaClient(tsaUrl, tsaUsername, tsaPassword);
                }

                // Sign detached
                MakeSignature.SignDetached(
                    sigAppearance,
                    externalSignature,
                    chainList,
                    null,          // CRL clients
                    null,          // OCSP client
                    tsa,          // TSA client
                    0,
                        CryptoStandard.CADES);
            }
            catch (Exception ex)
            {
                throw ex;
            }


            return 1;
        }
    }


    #region External signature

    /// <summary>
    /// Adapter that the detached signing calls with the bytes to sign. It reports SHA-256 with RSA
    /// and returns a raw PKCS#1 v1.5 signature. cert is used on non-Linux systems and p11Cert on
    /// Linux, so the matching one must be set before signing starts.
    /// </summary>
    public class MyExternalSignature : IExternalSignature
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetWindowPos(
            IntPtr hWnd,
            IntPtr hWndInsertAfter,
            int X,
            int Y,
            int cx,
            int cy,
            uint uFlags);

        /// <summary>
        /// Flags for SetWindowPos: keep the current position and size, and show the window.
        /// </summary>
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_SHOWWINDOW = 0x0040;

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr CreateWindowEx(
            uint dwExStyle,
            string lpClassName,
            string lpWindowName,
            uint dwStyle,
            int x,
            int y,
            int nWidth,
            int nHeight,
            IntPtr hWndParent,
            IntPtr hMenu,
            IntPtr hInstance,
            IntPtr lpParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool DestroyWindow(IntPtr hWnd);

        /// <summary>
        /// Special handle value that asks SetWindowPos to place a window above all non-topmost
        /// windows.
        /// </summary>
        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        public X509Certificate2 cert { get; set; }
        public TkCert p11Cert { get; set; }

        /// <summary>
        /// Must agree with ExternalSign and SignData, which both hash and sign with SHA-256.
        /// </summary>
        public String GetHashAlgorithm()
        {
            return "SHA-256";
        }
        public String GetEncryptionAlgorithm()
        {
            return "RSA";
        }
        /// <summary>
        /// Entry point used by the signing library. The message is hashed and signed by
        /// ExternalSign.
        /// </summary>
        public byte[] Sign(byte[] message)
        {
            return ExternalSign(message);

        }

        /// <summary>
        /// Signs an already computed SHA-256 digest with the certificate's store key, using PKCS#1
        /// v1.5 padding.
        /// </summary>
        public byte[] SignData(byte[] hash, X509Certificate2 cert)
        {
            return StoreKeySigning.SignHashRsa(cert, hash, System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        }

        /// <summary>
        /// Signs a digest with the certificate's private key on a dedicated STA thread and waits
        /// for it. A zero-sized topmost STATIC window is created, and for CNG keys it is set as the
        /// key's parent window. The signature is verified against the public key and the result
        /// printed. Errors are rethrown through StoreKeySigning.Describe, and a missing signature
        /// becomes StoreKeySigning.NoPrivateKey.
        /// </summary>
        public static byte[] SignHashThread(byte[] hash, X509Certificate2 cert)
        {
            System.Exception signingException = null;
            byte[] signature = null;

            var thread = new System.Threading.Thread(() =>
            {
                IntPtr hWnd = IntPtr.Zero;
                try
                {
                    hWnd = CreateWindowEx(
                        0,
                        "STATIC",
                        "",
                        0,
                        0,
                        0,
                        0,
                        0,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        IntPtr.Zero);

                    if (hWnd != IntPtr.Zero)
                    {
                        SetWindowPos(
                            hWnd,
                            HWND_TOPMOST,
                            0, 0, 0, 0,
                            SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
                    }

                    // When GetRSAPrivateKey returns null, the thread ends without a signature, and
                    // the caller turns that into NoPrivateKey.
                    using (var rsa = cert.GetRSAPrivateKey())
                    {
                        if (rsa == null)
                        {
                            System.Console.WriteLine("Private key is not available.");
                            return;
                        }

                        var rsaCng = rsa as System.Security.Cryptography.RSACng;
                        if (rsaCng != null && hWnd != IntPtr.Zero)
                        {
                            // The handle is stored as a 64-bit integer in the key's
                            // ParentWindowHandle property, which the CNG provider uses as the
                            // owner of any window it shows for the key.
                            rsaCng.Key.SetProperty(
                                new System.Security.Cryptography.CngProperty(
                                    "ParentWindowHandle",
                                    BitConverter.GetBytes(hWnd.ToInt64()),
                                    System.Security.Cryptography.CngPropertyOptions.None));
                        }

                        signature = rsa.SignHash(hash,
                            System.Security.Cryptography.HashAlgorithmName.SHA256,
                            System.Security.Cryptography.RSASignaturePadding.Pkcs1);

                        System.Console.WriteLine("Signature: " + Convert.ToBase64String(signature));

                        using (var pubRsa = cert.GetRSAPublicKey())
                        {
                            // The verification result is only printed; it does not change what is
                            // returned.
                            bool valid = pubRsa.VerifyHash(
                                hash,
                                signature,
                                System.Security.Cryptography.HashAlgorithmName.SHA256,
                                System.Security.Cryptography.RSASignaturePadding.Pkcs1);

                            System.Console.WriteLine($"Signature valid: {valid}");
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    signingException = ex;
                }
                finally
                {
                    if (hWnd != IntPtr.Zero)
                    {
                        // The temporary window is destroyed whether signing succeeded or failed.
                        DestroyWindow(hWnd);
                    }
                }
            });

            // The apartment state must be set before Start. Join blocks the caller until signing
            // ends, including any time spent in a prompt from the key provider.
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
            thread.Join();

            if (signingException != null)
            {
                // Keep the original cause (and stack) so the UI can show why
                // the PIN/PAC wasn't accepted instead of a generic message.
                throw StoreKeySigning.Describe(signingException, cert);
            }
            // A thread that completes "successfully" but never signs must not
            // masquerade as success and hand a null signature downstream.
            return signature ?? throw StoreKeySigning.NoPrivateKey(cert);
        }

        /// <summary>
        /// Hashes the data with SHA-256 and signs the digest. On Linux it loads the token's PKCS#11
        /// library and gives HashSigner the stored PIN and the certificate serial. On any other OS
        /// it signs with the store key on an STA thread, after raising the console window to
        /// topmost. If the certificate for the chosen path is missing, it returns null instead of
        /// throwing.
        /// </summary>
        private byte[] ExternalSign(byte[] data)
        {
            using System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create();
            byte[] hash = sha256.ComputeHash(data);

            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                if (p11Cert == null)
                {
                    System.Console.WriteLine("P11 Certificate is null.");
                    return null;
                }
                HashSigner hashSigner = new HashSigner();
                // The library path is the token handle's folder plus DllName plus the library
                // suffix. One driver name is mapped to a fixed path under /usr/lib instead.
                string libFile = System.IO.Path.Combine(TokenHandle._lib_folder, p11Cert.tkInfo.DllName + TokenHandle._lib_type);

                if (p11Cert.tkInfo.DllName.Contains("libwdpkcs_SignatureP11"))
                {
                    libFile = "/usr/lib/WatchData/ProxKey/lib/libwdpkcs_SignatureP11.so";
                }

                System.Security.SecureString pin = p11Cert.tkPinSecure;

                // p11Cert.cert is loaded as an X509Certificate2 only to read its serial, which
                // identifies the certificate to HashSigner.
                string serial = new X509Certificate2(p11Cert.cert).GetSerialNumberString();

                return hashSigner.SignHash(libFile, pin, serial, hash);
            }
            {
                // Reached on every non-Linux platform, because the Linux branch always returns.
                if (cert == null)
                {
                    System.Console.WriteLine("Certificate is null.");
                    return null;
                }

                System.Exception signingException = null;
                byte[] signature = null;

                var thread = new System.Threading.Thread(() =>
                {
                    try
                    {
                        // When the process has a console window, it is brought to topmost before
                        // the key is used; a zero handle skips this.
                        IntPtr consoleWindow = GetConsoleWindow();

                        if (consoleWindow != IntPtr.Zero)
                        {
                            SetWindowPos(
                                consoleWindow,
                                HWND_TOPMOST,
                                0, 0, 0, 0,
                                SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
                        }

                        // The digest is passed as is, so SignData must not hash again. It signs
                        // with SHA-256 and PKCS#1 v1.5 padding to match GetHashAlgorithm and
                        // GetEncryptionAlgorithm.
                        signature = SignData(hash, cert);
                    }
                    catch (System.Exception ex)
                    {
                        signingException = ex;
                    }
                });

                // STA is set before Start, and Join makes the caller wait until the worker thread
                // has set signature or signingException.
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                thread.Start();
                thread.Join();

                // An error from the worker thread is logged here and rethrown on the calling
                // thread through StoreKeySigning.Describe.
                if (signingException != null)
                {
                    LogFactory.Error("Signing failed: " + signingException.Message);
                    // Preserve the real failure so the log and UI say why signing failed.
                    throw StoreKeySigning.Describe(signingException, cert);
                }

                return signature;
            }
        }




    }
    #endregion
}
