namespace Contracts
{
    /// <summary>
    /// Languages a print job is written in. CPCA and Pjl are other names of OKI_CPCA and PJL, so
    /// the detector's value is the one the analysis tests for.
    /// </summary>
    public enum JobLanguage
    {
        LanguageUnknown,
        PostScript,
        PDF,
        PCL,
        PCLXL,
        PCL3GUI,
        PCLm,
        PJL,
        Pjl = PJL,
        XCPT,
        XPS,
        EJL,
        HPGL,
        RPCS,
        QPDL,
        OKI_CPCA,
        CPCA = OKI_CPCA,
        Plcl1,
        Plcl5
    }
}
