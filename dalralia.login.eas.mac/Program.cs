/*
 * Command-line entry point that runs either Logout or Login, as chosen by the logout flag, and
 * then saves the local settings. It parses the flags with FluentCommandLineParser, sets up Serilog
 * with a monthly rolling file under the home folder plus a console sink, and builds the
 * configuration, token cache helper and identity handler, which all share the UserDefaults store.
 * Exit codes are 0 for success or help, 1 for bad options or a failed login or logout, and -1 for
 * any exception that escapes RunAsyncCode.
 */
using dalralia.login.eas.library;
using Fclp;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.SystemConsole.Themes;
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using dalralia.login.eas.library.Properties;

namespace dalralia.login.eas.mac
{
    internal class Program
    {
        private static int Main(string[] args)
        {
            Console.WriteLine("Starting dalralia.login.eas.mac - ");
            try
            {
                // Blocks on the async body because Main is synchronous; an exception from it is
                // logged and turns into exit code -1.
                return RunAsyncCode(args).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception while running 'RunAsyncCode' with {Parameters}", args);
            }

            return -1; // something went wrong
        }

        private static async Task<int> RunAsyncCode(string[] args)
        {
            var configuration = new UserDefaultsBackedConfiguration();
            var should_exit = false;
            var show_usage = false;
            var perform_logout = true;
            var verbose_output = false;

            var p = new FluentCommandLineParser();
            p.Setup<bool>('o', "logout")
                .Callback(value => perform_logout = value)
                .SetDefault(false)
                .WithDescription(GlobalResources.Program_Main_Parameter_Logout_Description);
            p.Setup<bool>('v', "verbose")
                .Callback(value => verbose_output = value)
                .SetDefault(false)
                .WithDescription(GlobalResources.Program_Main_Parameter_Verbose_Description);
            p.Setup<bool>('?', "help")
                .Callback(help => show_usage = help)
                .SetDefault(false)
                .WithDescription(GlobalResources.Program_Main_Parameter_Help_Description);
            // Fires when the parser recognises the help switch; should_exit then makes
            // RunAsyncCode return 0 once the error checks below have passed.
            p.SetupHelp("", "")
                .Callback(text =>
                {
                    Log.Information(GlobalResources.Program_Main_Usage, text);
                    should_exit = true;
                });
            var parameters = p.Parse(args);

            // Uses HOME on the Unix or MacOSX platform IDs and HOMEDRIVE plus HOMEPATH elsewhere;
            // the log path below appends a Library/Logs folder to it.
            var homePath =
                Environment.OSVersion.Platform == PlatformID.Unix ||
                Environment.OSVersion.Platform == PlatformID.MacOSX
                    ? Environment.GetEnvironmentVariable("HOME")
                    : Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");
                
            // Built after parsing because the console level depends on -v: the file always
            // receives Verbose, the console Verbose or Information. The file rolls monthly and
            // keeps six files, and settings from the AppSettings config file are applied on top.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.File(
                    homePath + "/Library/Logs/DalroTo/dalrotia-login.log", LogEventLevel.Verbose,
                    "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{file}:{line}] {Message}{NewLine}{Exception}",
                    rollingInterval: RollingInterval.Month, retainedFileCountLimit: 6)
                .WriteTo.Console(verbose_output ? LogEventLevel.Verbose : LogEventLevel.Information,
                    "{Message:l}{NewLine}", theme: ConsoleTheme.None)
                .ReadFrom.AppSettings(filePath: "/Library/Application Support/dalrotia/dalrotia_PrintApp/dalrotia_Logintool_loggingConfig.config")
                .CreateLogger();

            Log.Information(
                AppDomain.CurrentDomain.FriendlyName + ", " + Assembly.GetExecutingAssembly().FullName +
                " starting...");

            Log.Debug("Command line: " + String.Join(" ", args));

            // Unknown options and parse errors both force the usage text and exit code 1.
            if (parameters.AdditionalOptionsFound.Any())
            {
                Log.Error(GlobalResources.Program_Main_Unknown_option_found_);
                foreach (var item in parameters.AdditionalOptionsFound)
                {
                    Log.Error("  " + item.Key + " " + item.Value);
                }

                show_usage = true;
            }

            if (parameters.HasErrors)
            {
                Log.Error(parameters.ErrorText);
                show_usage = true;
            }

            // Usage is checked before should_exit, so a bad option given together with help still
            // returns 1.
            if (show_usage)
            {
                p.HelpOption.ShowHelp(p.Options);
                Log.Debug("Leaving " + typeof(Program).Name + " RunAsyncCode()");
                return 1;
            }
            if (should_exit)
            {
                Log.Debug("Leaving " + typeof(Program).Name + " RunAsyncCode()");
                return 0;
            }

            Log.Debug("using configuration: {Configuration}", configuration);
            // The helper and the handler get the same configuration; the helper puts tokens and
            // user data into UserDefaults, which is flushed to disk at the end.
            var tokenCacheHelper = new TokenCacheHelperMac(configuration);
            var identityHandler = new MacOsDalrotiaIdentityHandler(configuration, tokenCacheHelper);
            if (perform_logout)
            {
                if (await identityHandler.Logout() == false)
                {
                    Log.Error(GlobalResources.Program_Main_Logout_failed);
                    Log.Debug("Leaving " + typeof(Program).Name + " RunAsyncCode()");
                    return 1;
                }

                Log.Information(GlobalResources.Program_Main_Logout_successful);
            }
            else
            {
                if (await identityHandler.Login() == false)
                {
                    Log.Error(GlobalResources.Program_Main_Login_failed);
                    Log.Debug("Leaving " + typeof(Program).Name + " RunAsyncCode()");
                    return 1;
                }

                Log.Information(GlobalResources.Program_Main_Login_successful);
            }

            // Reached only after a successful login or logout; the failure paths return before any
            // settings are written to disk.
            UserDefaults.WriteOutLocal();
            Log.Debug("Leaving " + typeof(Program).Name + " RunAsyncCode()");
            return 0; // everything is fine
        }
    }
}
