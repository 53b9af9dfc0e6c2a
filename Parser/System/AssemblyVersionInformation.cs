namespace System
{
    /// <summary>
    /// Internal constants, so they are visible only within this assembly.
    /// </summary>
    internal static class AssemblyVersionInformation
    {
        internal const string AssemblyCompany = "TorleTec Corporation";
        internal const string AssemblyCopyright = @"Copyright © TorleTec Corporation 2026";
        internal const string AssemblyVersion = "6.0.119.1";
        internal const string AssemblyFileVersion = "6.0.119.1";
    }
}
