/*
 * Runs the tool with an option that was never set up and checks four things: it exits with 1, it
 * names the option under the unknown-option message, it prints the logout usage line, and it
 * writes a log file.
 */
using System.IO;
using dalralia.login.eas.library.Properties;
using Xunit;

namespace dalralia.login.eas.tests
{
    public class OptionsTests
    {
        [Fact]
        public void UnknownOptionIsNamedThenTheUsageShown()
        {
            var home = LoginTool.NewHome();

            var (exitCode, output) = LoginTool.Run(home, "-x");

            Assert.Equal(1, exitCode);
            Assert.Contains(GlobalResources.Program_Main_Unknown_option_found_ + "\n  x", output);
            Assert.Contains("-o, --logout\t" + GlobalResources.Program_Main_Parameter_Logout_Description, output);
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(home, "Library/Logs/DalroTo")));
        }
    }
}
