/*
 * Names the login tool's per-user settings and token files and builds the folder that holds them
 * under the user's home directory.
 */
using System;

namespace dalralia.login.eas.library
{
    public static class Globals
    {
        /// <summary>
        /// The per-user files of the login tool; the folder ends in "/" so callers append the names.
        /// </summary>
        public static class Mac_FileLocations
        {
            public const string LocalPrefsFilename = "dalrotia_Logintool_settings.json";
            public const string LocalTokensFilename = "dalrotia_Logintool_tokens.csv";
            public const string LocalTempTokensFilename = "dalrotia_Logintool_tokens.csv.tmp";

            public static string LocalPrefsFolder()
            {
                // On Unix or macOS the home comes from HOME, so a process started with its own
                // HOME gets its own folder, as the tests rely on; elsewhere it is HOMEDRIVE and
                // HOMEPATH joined.
                var homePath =
                    Environment.OSVersion.Platform == PlatformID.Unix ||
                    Environment.OSVersion.Platform == PlatformID.MacOSX
                        ? Environment.GetEnvironmentVariable("HOME")
                        : Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");
                // For example, HOME set to /tmp/h gives /tmp/h/Library/Application
                // Support/dalrotia/dalrotia_PrintApp/.
                return homePath + "/Library/Application Support/dalrotia/dalrotia_PrintApp/";
            }
        }
    }
}
