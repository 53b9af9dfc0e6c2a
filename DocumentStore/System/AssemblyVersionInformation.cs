using System.Reflection;

namespace System
{
    /// <summary>
    /// Assembly metadata constants.
    /// </summary>
    internal static class AssemblyVersionInformation
    {
        internal const string AssemblyCompany = "TorleTec Corporation";
        internal const string AssemblyCopyright = "Copyright © TorleTec Corporation 2025";
        /// <summary>
        /// Assembly and file versions are kept equal.
        /// </summary>
        internal const string AssemblyVersion = "1.0.0.37";
        internal const string AssemblyFileVersion = "1.0.0.37";
    }
}
