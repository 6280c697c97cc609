/*
 * Wraps an external command-line tool that reads, refreshes and stores the user's access and
 * refresh tokens. Every operation starts the tool with the fixed -g argument plus an operation
 * flag and an optional quoted -u user, waits up to 10 seconds and reads one trimmed line of its
 * output. Reads go through GetAccessToken (no flag) and RefreshAccessToken (-r). Writes go through
 * SetTokens, which collects the two tokens across calls in the private fields and, once both are
 * present, pipes them to the tool with -w as one line and clears the fields.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Serilog;

namespace dalralia.login.eas.mac
{
    public class AccessToken
    {
        private static string dalrotiaTokenToolPath = "/usr/local/lib/dalrotia-cups/bin/dalralia-cups-token";
        private static string dalrotiaTokenToolArgs = "-g";
            
        /// <summary>
        /// Starts with both fields empty, the state SetTokens reads as nothing collected yet.
        /// </summary>
        public AccessToken()
        {
            Reset();
        }

        /// <summary>
        /// Logs only the length of the tool output, never its content, and returns it unchanged so
        /// callers can wrap their return expression in it.
        /// </summary>
        private static string OutputAndPassthrough(string s)
        {
            Log.Verbose("Output of dalralia-cups-token call was {Length} characters long", s?.Length);
            return s;
        }

        /// <summary>
        /// Wraps a value in double quotes so it reaches the tool as one argument: backslashes
        /// before a quote are doubled and the quote is escaped, and trailing backslashes are
        /// doubled so they cannot escape the closing quote. For example a\"b becomes "a\\\"b" and
        /// ab\ becomes "ab\\".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var escaped = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
            return "\"" + Regex.Replace(escaped, "(\\\\+)$", "$1$1") + "\"";
        }
        
        /// <summary>
        /// Returns only the first output line, trimmed, or null if the tool cannot start or runs
        /// past 10 seconds, in which case it is killed.
        /// </summary>
        public string RefreshAccessToken(string userName = null)
        {
            using var p = new Process
            {
                StartInfo = new ProcessStartInfo(dalrotiaTokenToolPath, (userName != null ? "-r -u "+QuoteArgument(userName) : "-r") + " " + dalrotiaTokenToolArgs)
                {
                    RedirectStandardOutput = true
                }
            };
                            
            Log.Verbose("Starting {Proc} {Args}...", p.StartInfo.FileName, p.StartInfo.Arguments);
            if (p.Start())
            {
                // A tool still running after 10 seconds is killed and the method returns null
                // instead of any output.
                if (p.WaitForExit(10000))
                {
                    return OutputAndPassthrough(p.StandardOutput.ReadLine()?.Trim());
                }
                p.Kill();
            }
            return null;
        }
            
        /// <summary>
        /// Same flow as RefreshAccessToken but without -r, so the tool is asked for the current
        /// token; with no user name the argument string is just " -g".
        /// </summary>
        public string GetAccessToken(string userName = null)
        {
            using var p = new Process
            {
                StartInfo = new ProcessStartInfo(dalrotiaTokenToolPath, (userName != null ? "-u "+QuoteArgument(userName) : string.Empty) + " " + dalrotiaTokenToolArgs)
                {
                    RedirectStandardOutput = true
                }
            };
                            
            Log.Verbose("Starting {Proc} {Args}...", p.StartInfo.FileName, p.StartInfo.Arguments);
            if (p.Start())
            {
                if (p.WaitForExit(10000))
                {
                    return OutputAndPassthrough(p.StandardOutput.ReadLine()?.Trim());
                }
                p.Kill();
            }
            return null;
        }

        private string _accessToken;
        private string _refreshToken;

        /// <summary>
        /// An empty string leaves the matching field as it is, so the tokens can arrive in separate
        /// calls; TokenCacheHelperMac sends the refresh token first and the access token second,
        /// and that second call triggers the write.
        /// </summary>
        public void SetTokens(string accessToken, string refreshToken, string userName = null)
        {
            if (accessToken != string.Empty)
            {
                _accessToken = accessToken;
            }

            if (refreshToken != string.Empty)
            {
                _refreshToken = refreshToken;
            }
            
            // Nothing is written until both fields are non-empty; until then a call only stores
            // its half.
            if (_accessToken != string.Empty && _refreshToken != string.Empty)
            {
                // Formats the pair as one CSV-style line with the refresh token first, e.g.
                // "r1","a1"; UserDefaults.ReadCsv parses the same order.
                var tokens = "\"" + _refreshToken + "\",\"" + _accessToken + "\"";
                // The fields are cleared before the tool runs, so the next write needs a fresh
                // pair whether or not this one succeeds.
                Reset();
                
                using var p = new Process
                {
                    StartInfo = new ProcessStartInfo(dalrotiaTokenToolPath, (userName != null ? "-w -u "+QuoteArgument(userName) : "-w") + " " + dalrotiaTokenToolArgs)
                    {
                        RedirectStandardOutput = true,
                        RedirectStandardInput = true
                    }
                };
                
                Log.Verbose("Persisting tokens ({Length} characters)...", tokens?.Length);

                if (p.Start())
                {
                    // The tokens go to the tool on stdin rather than on the command line, and
                    // closing stdin gives the tool its end of input.
                    p.StandardInput.AutoFlush = true;
                    p.StandardInput.Write(tokens);
                    p.StandardInput.Close();

                    Log.Verbose("Starting {Proc} {Args}...", p.StartInfo.FileName, p.StartInfo.Arguments);
                    if (p.WaitForExit(10000))
                    {
                        var s = p.StandardOutput.ReadLine()?.Trim();
                        // Only the first 30 characters of the tool's reply are logged.
                        Log.Verbose("Persisting tokens finished with the following output: {Output}", s?.Substring(0, Math.Min(30, s.Length)));
                        return;
                    }

                    Log.Error("Process did not finish in a timely manner!");
                    p.Kill();
                }
            }
        }

        private void Reset()
        {
            _accessToken = _refreshToken = string.Empty;
        }
    }
}
