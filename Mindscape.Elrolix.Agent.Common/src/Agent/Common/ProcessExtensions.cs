/*
 * Finds the application name of a process by asking the Unix "ps" command for its full command
 * line and picking out the assembly or executable in it. GetDotNetCoreProcessName starts "ps",
 * collects its output lines through an event handler into a shared local, waits up to one second,
 * and then hands the last captured line to ParseCommandLineForProcessName. The parser returns the
 * file name of the right-most .dll or .exe token other than dotnet.exe, or null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Mindscape.Elrolix.Agent.Common
{
    public static class ProcessExtensions
    {
        public static string GetDotNetCoreProcessName(this Process process)
        {
            var commandLine = "";

            using (var commandLineProcess = new Process())
            {
                commandLineProcess.StartInfo.UseShellExecute = false;
                commandLineProcess.StartInfo.RedirectStandardOutput = true;
                commandLineProcess.StartInfo.FileName = "ps";
                // "-o args" prints a "COMMAND" header line followed by the full command line of
                // the given process id.
                commandLineProcess.StartInfo.Arguments = $"-p {process.Id} -o args";

                commandLineProcess.OutputDataReceived += (sender, args) =>
                {
                    if (args != null)
                    {
                        // Skips the header; a null Data, sent when the stream ends, makes the
                        // comparison null rather than false and is skipped too. The last other
                        // line received wins.
                        if (args.Data?.StartsWith("COMMAND") == false)     // Blank data is ok
                        {
                            commandLine = args.Data;
                        }
                    }
                };

                commandLineProcess.ErrorDataReceived += (sender, args) => 
                { 
                    throw new InvalidOperationException("Unable to execute 'ps' cmd: " + args?.Data);
                };

                commandLineProcess.Start();
                commandLineProcess.BeginOutputReadLine();
                // Waits at most one second; if ps has exited, its output is drained first. If ps
                // is slower, reading stops, commandLine may still be empty and null is returned.
                if (commandLineProcess.WaitForExit(1000))
                {
                    commandLineProcess.WaitForExit();
                }
                else
                {
                    commandLineProcess.CancelOutputRead();
                }
            }

            return ParseCommandLineForProcessName(commandLine);
        }

        internal static string ParseCommandLineForProcessName(string commandLine)
        {
            if (string.IsNullOrEmpty(commandLine))
            {
                return null;
            }

            // Tokens are scanned from the right. For example, "dotnet /app/MyApp.dll --urls x"
            // yields "x", "--urls", then "/app/MyApp.dll", which is returned as "MyApp.dll".
            foreach (var node in commandLine.Split(' ').Reverse())
            {
                // Quotes are removed per token, but the split is on spaces, so a quoted path
                // containing spaces is broken into pieces and may not match.
                var cleanNode = node.Replace("\"", string.Empty);
                if (cleanNode.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || 
                    cleanNode.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        var applicationNode = Path.GetFileName(cleanNode);
                        // The host executable is skipped so the search keeps moving left toward
                        // the real application.
                        if (applicationNode.Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Path.GetFileName can throw ArgumentException for invalid path
                        // characters; such a token is ignored and the scan continues.
                        return applicationNode;
                    }
                    catch (ArgumentException)
                    {                        
                    }
                }
            }

            return null;
        }
    }
}
