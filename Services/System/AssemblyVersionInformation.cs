namespace System
{
    internal static class AssemblyVersionInformation
    {
        internal const string AssemblyCompany = "TorleTec Corporation";
        internal const string AssemblyCopyright = "Copyright © TorleTec Corporation 2026";
        /// <summary>
        /// Assembly and file versions hold the same value.
        /// </summary>
        internal const string AssemblyVersion = "6.0.119.1";
        internal const string AssemblyFileVersion = "6.0.119.1";
    }
}
