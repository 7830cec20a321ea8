/*
 * Carries every option for one PDF signature as settable properties, with no validation of their
 * values. The only logic is EffectivePadesLevel, which reads PadesLevel, IncludeRevocationStatus
 * and tsaUrl, so those three should be set before it is called.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace MiriVo.Pki;

public class PDFSignatureAP
{
    public bool IsAddSubjectDN { get; set; }
    public string CertSerial { get; set; }
    public bool IncludeRevocationStatus { get; set; }

    public MiriVo.Pki.ades.AdesLevel? PadesLevel { get; set; }

    /// <summary>
    /// Resolves the level in three steps. An explicit PadesLevel wins; otherwise
    /// IncludeRevocationStatus picks BLT or BB. None and LegacyC are then mapped to BB and BLT.
    /// Finally BB is raised to BT when a timestamp URL is present.
    /// </summary>
    public MiriVo.Pki.ades.AdesLevel EffectivePadesLevel()
    {
        MiriVo.Pki.ades.AdesLevel level = PadesLevel ?? (IncludeRevocationStatus ? MiriVo.Pki.ades.AdesLevel.BLT : MiriVo.Pki.ades.AdesLevel.BB);
        if (level == MiriVo.Pki.ades.AdesLevel.None) level = MiriVo.Pki.ades.AdesLevel.BB;
        else if (level == MiriVo.Pki.ades.AdesLevel.LegacyC) level = MiriVo.Pki.ades.AdesLevel.BLT;
        // Only tsaUrl with non-whitespace text triggers the upgrade; tsaSet is not consulted.
        // Example: PadesLevel null, IncludeRevocationStatus false and tsaUrl set gives BB, then
        // BT. An explicit BLT is returned unchanged.
        if (level == MiriVo.Pki.ades.AdesLevel.BB && !string.IsNullOrWhiteSpace(tsaUrl)) level = MiriVo.Pki.ades.AdesLevel.BT;
        return level;
    }

    public List<int> listPages { get; set; }
    public bool UseCoordinate { get; set; }
    public bool UseSearchText { get; set; }
    public float UseSearchTextW { get; set; }
    public float UseSearchTextH { get; set; }
    public string SearchText { get; set; }
    public string Language { get; set; } = "en";
    public bool NameFromDigitalCertificate { get; set; }
    public string SubjectDN { get; set; }
    public bool UseSigningDate { get; set; }

    public string SignStampType { get; set; } = "Description";
    public bool EnableGreenTicked { get; set; }

    public byte[] SigImage { get; set; }
    public bool SigAllPages { get; set; }
    public string SigReason { get; set; }
    public string SigContact { get; set; }
    public string SigLocation { get; set; }
    public string CustomText { get; set; }

    public bool Visible { get; set; }
    public bool UsePosition { get; set; } = true;

    public string SelectedPosition { get; set; } = "BOTTOM RIGHT";
    public bool SearchByTopOfText { get; set; } = true;

    public bool Multi { get; set; }
    /// <summary>
    /// A .NET custom date format string, so day comes before month.
    /// </summary>
    public string DateFormat { get; set; } = "dd/MM/yyyy HH:mm:ss";
    public float SigX { get; set; }
    public float SigY { get; set; }
    public float SigW { get; set; }
    public float SigH { get; set; }
    public int Page { get; set; }
    public byte[] RawData { get; set; }
    public X509Certificate2 Certificate { get; set; }
    public bool tsaSet { get; set; }
    public string tsaUrl { get; set; }
    public string tsaUser { get; set; }
    public string tsaPass { get; set; }
    public int FontSize { get; set; }
    public string FontName { get; set; }
}
