using System;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;

namespace System {
    internal static class AssemblyVersionInformation {
        internal const System.String AssemblyCompany = "Example Corporation";
        internal const System.String AssemblyCopyright = "Copyright © Example Corporation 2026";
        internal const System.String AssemblyVersion = "6.0.119.1";
        internal const System.String AssemblyFileVersion = "6.0.119.1";
    }
}
