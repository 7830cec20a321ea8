/*
 * Holds appearance and placement settings for the visible signature stamp: text parts switched on
 * by the Use* flags, font, logo path, and either a named position, search text or coordinates with
 * a size. It only stores values; nothing here checks that switched-on parts have text or that the
 * coordinates agree with each other.
 */
namespace MiriVo.Pki
{
    public class AdvanceViewModelConfig
    {
        public string? SignStampType { get; set; }

        public string? SignatureLogoPath { get; set; }

        public bool EnableGreenTicked { get; set; }

        public bool UseNameFromDigitalCert { get; set; }

        public bool UseEntireCertificateSubject { get; set; }

        public bool UseLocation { get; set; }

        /// <summary>
        /// Location, CustomText and SigningDate start as null despite their non-nullable types, so
        /// readers should null-check them even when the matching Use* flag is set.
        /// </summary>
        public string Location { get; set; } = null!;

        public bool UseReason { get; set; }

        public string? Reason { get; set; }

        public bool UseCustomText { get; set; }

        public bool UseSigningDate { get; set; }

        public string CustomText { get; set; } = null!;

        public string SigningDate { get; set; } = null!;

        public string? FontNameConfig { get; set; }

        public bool UsePosition { get; set; }

        public bool UseCoordinate { get; set; }

        public float X1 { get; set; }

        public float Y1 { get; set; }

        public float X2 { get; set; }

        public float Y2 { get; set; }

        public bool ApplyToAllPages { get; set; }

        public float Width { get; set; }

        public float Height { get; set; }

        public string? SearchText { get; set; }

        public bool SearchByTopOfText { get; set; }

        public string? SelectedPosition { get; set; }

        public bool UseSearchText { get; set; }

        public int FontSize { get; set; }
    }
}
