using System.Reflection;

namespace System
{
    /// <summary>
    /// Shared version strings; AssemblyVersion and AssemblyFileVersion currently hold the same
    /// value.
    /// </summary>
    internal static class AssemblyVersionInformation
    {
        internal const string AssemblyCompany = "Contoso";
        internal const string AssemblyCopyright = "Copyright © Contoso 2026";
        internal const string AssemblyVersion = "6.0.119.1";
        internal const string AssemblyFileVersion = "6.0.119.1";
    }
}
