using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using dalralia.login.eas.library;
using Newtonsoft.Json;

namespace dalralia.login.eas.tests
{
    /// <summary>
    /// Runs the built login tool as a user does, with its own HOME.
    /// </summary>
    internal static class LoginTool
    {
        /// <summary>
        /// This is an absolute install path, so the token tool must be installed on the machine
        /// that runs the tests.
        /// </summary>
        public const string TokenTool = "/usr/local/lib/dalrotia-cups/bin/dalralia-cups-token";

        public static string NewHome() => Directory.CreateTempSubdirectory("dalralia-home").FullName;

        /// <summary>
        /// A new HOME whose settings file points the tool at the account service.
        /// </summary>
        public static string NewHome(string baseUrl, string pairingMode = "user")
        {
            var home = NewHome();
            // The settings folder must exist first, because WriteAllText does not create
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile(home)));
            File.WriteAllText(SettingsFile(home), JsonConvert.SerializeObject(new Dictionary<string, string[]>
            {
                ["BaseUrl"] = new[] { baseUrl },
                ["PairingMode"] = new[] { pairingMode }
            }));
            return home;
        }

        public static Dictionary<string, string[]> Settings(string home) =>
            JsonConvert.DeserializeObject<Dictionary<string, string[]>>(File.ReadAllText(SettingsFile(home)));

        /// <summary>
        /// Runs the tool binary built next to the test assembly.
        /// </summary>
        public static (int ExitCode, string Output) Run(string home, params string[] args) =>
            Exec(Path.Combine(AppContext.BaseDirectory, "dalralia.login.eas.mac"), home, args);

        public static (int ExitCode, string Output) Exec(string file, string home, params string[] args)
        {
            var start = new ProcessStartInfo(file, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Only HOME is replaced and the rest of the environment is inherited; the tool derives
            // its settings folder from HOME.
            start.Environment["HOME"] = home;
            using var process = Process.Start(start);
            // Stderr is drained asynchronously while stdout is read to the end, so neither pipe
            // can fill and stall the child; the result joins them with stdout first.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }

        private static string SettingsFile(string home) => Path.Combine(home,
            "Library/Application Support/dalrotia/dalrotia_PrintApp", Globals.Mac_FileLocations.LocalPrefsFilename);
    }

    /// <summary>
    /// The account service stand-in on a free port, for the account alice of org-1.
    /// </summary>
    public sealed class AccountServer : IDisposable
    {
        private readonly Process _process;

        public AccountServer()
        {
            var root = AppContext.BaseDirectory;
            // Climbs one directory at a time from the test binaries until the stub script is
            // found; TrimEnd drops a trailing slash so GetDirectoryName steps up a level.
            while (!File.Exists(Path.Combine(root, "stubs/account_server.py")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }

            // The arguments are the port, 0 for a free one, then the account and organization the
            // tests expect back.
            _process = Process.Start(new ProcessStartInfo("python3", new[] { Path.Combine(root, "stubs/account_server.py"), "0", "alice", "org-1" })
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Stderr is read in the background so the server cannot stall on a full pipe, while
            // the constructor blocks on the first stdout line, taken as the base URL.
            _process.BeginErrorReadLine();
            BaseUrl = _process.StandardOutput.ReadLine();
        }

        public string BaseUrl { get; }

        public void Dispose()
        {
            // xUnit disposes the fixture after the class's tests, and this ends the server
            // process.
            _process.Kill();
            _process.Dispose();
        }
    }
}
