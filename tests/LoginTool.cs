using System;
using System.Diagnostics;
using System.IO;

namespace dalralia.login.eas.tests
{
    /// <summary>
    /// Runs the built login tool as a user does, with its own HOME.
    /// </summary>
    internal static class LoginTool
    {
        public static string NewHome() => Directory.CreateTempSubdirectory("dalralia-home").FullName;

        public static (int ExitCode, string Output) Run(string home, params string[] args)
        {
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "dalralia.login.eas.mac"), args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.Environment["HOME"] = home;
            using var process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }
    }
}
