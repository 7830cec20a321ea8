/*
 * Stand-in for the unserved `pdfitool` PDF library, pdfitool.text.pdf: the stamper and the
 * signature appearance hand on to iTextSharp.LGPLv2.Core. The appearance keeps the
 * pdfitool rendering settings (rendering mode, visible type, the per-page signature views) and
 * turns them into iTextSharp's own before the signature is written. The names that iTextSharp
 * lacks (the PAdES /DSS names, PdfPKCS7.IsTsp, PdfStamper.MarkUsed) are added as extensions.
 */
using ITextPdf = iTextSharp.text.pdf;

namespace pdfitool.text.pdf
{
    public class PdfStamper : IDisposable
    {
        public ITextPdf.PdfStamper Inner { get; }
        private PdfSignatureAppearance _appearance;

        private PdfStamper(ITextPdf.PdfStamper inner) { Inner = inner; }

        public PdfStamper(ITextPdf.PdfReader reader, Stream os, char pdfVersion, bool append)
            : this(new ITextPdf.PdfStamper(reader, os, pdfVersion, append)) { }

        public static PdfStamper CreateSignature(ITextPdf.PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
            => new PdfStamper(ITextPdf.PdfStamper.CreateSignature(reader, os, pdfVersion, tempFile, append));

        public PdfSignatureAppearance SignatureAppearance
            => _appearance ??= Inner.SignatureAppearance == null ? null : new PdfSignatureAppearance(Inner.SignatureAppearance);

        public ITextPdf.PdfWriter Writer => Inner.Writer;
        public ITextPdf.AcroFields AcroFields => Inner.AcroFields;

        /// <summary>Marks an object read from the original file as changed, so an incremental update writes it again.</summary>
        public void MarkUsed(ITextPdf.PdfObject obj)
        {
            var writer = Inner.Writer;
            var markUsed = writer.GetType().GetMethod("MarkUsed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, new[] { typeof(ITextPdf.PdfObject) });
            markUsed?.Invoke(writer, new object[] { obj });
        }

        public void Close()
        {
            // A signing stamper is closed by the signature itself.
            if (_appearance == null || !_appearance.Inner.IsPreClosed()) Inner.Close();
        }

        public void Dispose()
        {
            if (_appearance != null && _appearance.Inner.IsPreClosed()) return;
            Inner.Dispose();
        }
    }

    public class PdfSignatureAppearance
    {
        public const int NOT_CERTIFIED = ITextPdf.PdfSignatureAppearance.NOT_CERTIFIED;
        public const int CERTIFIED_NO_CHANGES_ALLOWED = ITextPdf.PdfSignatureAppearance.CERTIFIED_NO_CHANGES_ALLOWED;
        public const int CERTIFIED_FORM_FILLING = ITextPdf.PdfSignatureAppearance.CERTIFIED_FORM_FILLING;

        public enum RenderingMode { DESCRIPTION, NAME_AND_DESCRIPTION, GRAPHIC_AND_DESCRIPTION, GRAPHIC }
        public enum RenderMode { DEFAULT, CUSTOM_TEMPLATE, CUSTOM_IMAGE }

        /// <summary>One place where the visible signature is shown: a page and "llx,lly,urx,ury".</summary>
        public class SignatureView
        {
            public int Page { get; set; }
            public string Rectangle { get; set; }
        }

        public ITextPdf.PdfSignatureAppearance Inner { get; }

        public PdfSignatureAppearance(ITextPdf.PdfSignatureAppearance inner) { Inner = inner; }

        public string Reason { get => Inner.Reason; set => Inner.Reason = value; }
        public string Location { get => Inner.Location; set => Inner.Location = value; }
        public string Contact { get => Inner.Contact; set => Inner.Contact = value; }
        public int CertificationLevel { get => Inner.CertificationLevel; set => Inner.CertificationLevel = value; }
        public DateTime SignDate { get => Inner.SignDate; set => Inner.SignDate = value; }
        public iTextSharp.text.Font Layer2Font { get => Inner.Layer2Font; set => Inner.Layer2Font = value; }
        public string Layer2Text { get => Inner.Layer2Text; set => Inner.Layer2Text = value; }
        public bool Acro6Layers { get => Inner.Acro6Layers; set => Inner.Acro6Layers = value; }
        public iTextSharp.text.Image SignatureGraphic { get => Inner.SignatureGraphic; set => Inner.SignatureGraphic = value; }
        public ITextPdf.PdfDictionary CryptoDictionary { get => Inner.CryptoDictionary; set => Inner.CryptoDictionary = value; }
        public string FieldName => Inner.FieldName;
        public bool IsVisibleAllPages { get; set; }
        public List<SignatureView> Signatures { get; set; } = new();
        public RenderMode VisibleType { get; set; } = RenderMode.DEFAULT;
        public RenderingMode SignatureRenderingMode { get; set; } = RenderingMode.DESCRIPTION;

        public void SetVisibleSignature(iTextSharp.text.Rectangle pageRect, int page, string fieldName)
            => Inner.SetVisibleSignature(pageRect, page, fieldName);

        /// <summary>Hands the pdfitool rendering settings on to iTextSharp's appearance before it is drawn.</summary>
        internal void ApplyRendering()
        {
            switch (SignatureRenderingMode)
            {
                case RenderingMode.GRAPHIC:
                    // A graphic-only stamp: the image fills the box and no text is drawn.
                    Inner.Render = ITextPdf.PdfSignatureAppearance.SignatureRender.Description;
                    if (SignatureGraphic != null) { Inner.Image = SignatureGraphic; Inner.Layer2Text = " "; }
                    break;
                case RenderingMode.GRAPHIC_AND_DESCRIPTION:
                    Inner.Render = SignatureGraphic != null
                        ? ITextPdf.PdfSignatureAppearance.SignatureRender.GraphicAndDescription
                        : ITextPdf.PdfSignatureAppearance.SignatureRender.Description;
                    break;
                case RenderingMode.NAME_AND_DESCRIPTION:
                    Inner.Render = ITextPdf.PdfSignatureAppearance.SignatureRender.NameAndDescription;
                    break;
                default:
                    Inner.Render = ITextPdf.PdfSignatureAppearance.SignatureRender.Description;
                    break;
            }
        }
    }

    /// <summary>Names and members that iTextSharp.LGPLv2.Core lacks, added to its own types.</summary>
    public static class PdfitoolExtensions
    {
        extension(ITextPdf.PdfName)
        {
            public static ITextPdf.PdfName DSS => new("DSS");
            public static ITextPdf.PdfName VRI => new("VRI");
            public static ITextPdf.PdfName CERTS => new("Certs");
            public static ITextPdf.PdfName OCSPS => new("OCSPs");
            public static ITextPdf.PdfName CRLS => new("CRLs");
            public static ITextPdf.PdfName CERT => new("Cert");
            public static ITextPdf.PdfName OCSP => new("OCSP");
            public static ITextPdf.PdfName CRL => new("CRL");
            public static ITextPdf.PdfName ETSI_RFC3161 => new("ETSI.RFC3161");
            public static ITextPdf.PdfName ACROFORM => ITextPdf.PdfName.Acroform;
            public static ITextPdf.PdfName SIGFLAGS => ITextPdf.PdfName.Sigflags;
            public static ITextPdf.PdfName PERMS => ITextPdf.PdfName.Perms;
            public static ITextPdf.PdfName DOCMDP => ITextPdf.PdfName.Docmdp;
            public static ITextPdf.PdfName REFERENCE => ITextPdf.PdfName.Reference;
            public static ITextPdf.PdfName TRANSFORMMETHOD => ITextPdf.PdfName.Transformmethod;
            public static ITextPdf.PdfName SUBFILTER => ITextPdf.PdfName.Subfilter;
            public static ITextPdf.PdfName CONTENTS => ITextPdf.PdfName.Contents;
        }

        extension(iTextSharp.text.BaseColor)
        {
            public static iTextSharp.text.BaseColor BLACK => iTextSharp.text.BaseColor.Black;
        }

        extension(ITextPdf.PdfDeveloperExtension)
        {
            public static ITextPdf.PdfDeveloperExtension ESIC_1_7_EXTENSIONLEVEL5
                => new(new ITextPdf.PdfName("ESIC"), ITextPdf.PdfWriter.PdfVersion17, 5);
        }

        extension(ITextPdf.PdfPkcs7 pkcs7)
        {
            /// <summary>
            /// True for a document timestamp (/SubFilter /ETSI.RFC3161): its CMS is a timestamp
            /// token, signed by a certificate whose only purpose is time-stamping.
            /// </summary>
            public bool IsTsp => pkcs7.SigningCertificate?.GetExtendedKeyUsage()?.Any(oid => oid.Id == "1.3.6.1.5.5.7.3.8") == true;

            public string DigestAlgorithmOid => Org.BouncyCastle.Security.DigestUtilities.GetObjectIdentifier(pkcs7.GetHashAlgorithm())?.Id;
        }
    }
}
