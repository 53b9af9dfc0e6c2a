// ReSharper disable once CheckNamespace
namespace System {
    /// <summary>
    /// Holds the assembly version string as a compile-time constant.
    /// </summary>
    internal static class AssemblyVersionInformation {
        internal const string Version = "1.0.0.11";
    }
}
