/*
 * Locates an installed Ghostscript of major version 9 or later through the local machine registry
 * and returns the path to its console executable. The public Find tries the 64-bit registry view
 * first on a 64-bit system and falls back to the 32-bit view when nothing usable is found there.
 * The private Find does the lookup for one view.
 */
using Microsoft.Win32;
using NLog;
using System;
using System.IO;
using System.Linq;

namespace JobReceiver
{
    public class GhostScriptFinder
    {
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        public static GhostscriptInfo Find()
        {

            GhostscriptInfo gh = null;
            if (Environment.Is64BitOperatingSystem) //Both 32bit and 64bit applications can query the Registry so need to check if running on 32bit system
            {
                gh = Find(RegistryView.Registry64, "gswin64c.exe", "64b");
            }

            // gh is null here only on a 32-bit system; a 64-bit result with Installed false, such
            // as one below version 9, also leads to the 32-bit search.
            if (gh == null || !gh.Installed)
            {
                gh = Find(RegistryView.Registry32, "gswin32c.exe", "32b");
            }

            return gh;
        }

        private static GhostscriptInfo Find(RegistryView registryVersion, string binaryFileName, string architecture)
        {
            logger.Debug("Looking for installed " + architecture + " GhostScript versions.");

            //Look for 32 or 64 bit GhostScript in registry
            var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryVersion);
            var subkey = root.OpenSubKey(@"SOFTWARE\GPL Ghostscript\");
            if (subkey == null || subkey.GetSubKeyNames().Length == 0)
            {
                logger.Debug("No " + architecture + " GhostScript version found.");
                return new GhostscriptInfo { Installed = false };
            }

            // Each subkey name is parsed as a Version so that Max compares numerically: with
            // subkeys 9.27 and 10.0 it picks 10.0, where string order would pick 9.27. A name
            // Version.Parse cannot read throws, and two names that parse to the same version make
            // ToDictionary throw.
            var versionKeys = subkey.GetSubKeyNames().ToDictionary(Version.Parse, version => version);
            var newestVersion = versionKeys.Keys.Max();

            var newestKey = versionKeys[newestVersion];
            if (newestVersion.Major < 9)
            {
                logger.Debug(architecture + $" GhostScript version found [{newestKey}], not using because FlexiSpooler needs version 9 or bigger.");
                return new GhostscriptInfo { Installed = false };
            }
            var pathToGhostScriptDll = subkey.OpenSubKey(newestKey).GetValue("GS_DLL", string.Empty).ToString();

            logger.Debug($"{architecture} GhostScript installation found. Using newest found version [{newestVersion}].");
            // The executable path is the directory of the GS_DLL value combined with the binary
            // name passed in for this view.
            return new GhostscriptInfo
            {
                Installed = true,
                Version = newestKey,
                PathToExecutable = Path.Combine(Path.GetDirectoryName(pathToGhostScriptDll), binaryFileName)
            };
        }
    }
}
