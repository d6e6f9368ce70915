/*
 * Runs external commands through Medallion.Shell and turns each outcome into a ShellResult, and
 * also edits export lines in Linux shell startup files. An instance holds an optional working
 * directory and environment variables, which SetupOptions applies to every command it runs. The
 * three Execute methods differ in how the process starts: plain, elevated with runas, or fed
 * standard input. None of them lets an exception escape; it becomes an unsuccessful result holding
 * the message. The static helpers rewrite lines as string arrays, and only the path-taking
 * overload reads or writes the disk.
 */
using Medallion.Shell;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Mellania.Local.Devx
{
    internal class Shell
    {
        private readonly string _workingDirectory;
        private readonly IEnumerable<KeyValuePair<string, string>> _environmentVariables;

        #region Constructors
        public Shell()
        {
        }

        public Shell(string workingDirectory)
        {
            _workingDirectory = workingDirectory;
        }

        public Shell(IEnumerable<KeyValuePair<string, string>> environmentVariables)
        {
            _environmentVariables = environmentVariables;
        }

        public Shell(string workingDirectory, IEnumerable<KeyValuePair<string, string>> environmentVariables)
        {
            _workingDirectory = workingDirectory;
            _environmentVariables = environmentVariables;
        }

        #endregion

        internal async Task<ShellResult> ExecuteAsync(string command, string[] arguments, CancellationToken cancellationToken = default)
        {
            try
            {
                var result = await Command.Run(
                    command,
                    arguments,
                    x => { SetupOptions(x, cancellationToken); })
                    .Task;
                return BuildResult(result);
            }
            catch (Exception exception)
            {
                return BuildResult(exception);
            }
        }

        internal async Task<ShellResult> ExecuteAsAdminAsync(string command, string[] arguments, CancellationToken cancellationToken = default)
        {
            try
            {
                var result = await Command
                    .Run(
                        command,
                        arguments,
                        x =>
                        {
                            SetupOptions(x, cancellationToken);
                            // The runas verb asks Windows to start the process elevated, which
                            // needs UseShellExecute. Shell execution cannot redirect streams, so
                            // redirection is switched off and process output is not captured
                            // through pipes.
                            x.StartInfo(s =>
                            {
                                s.RedirectStandardError = false;
                                s.RedirectStandardInput = false;
                                s.RedirectStandardOutput = false;
                                s.UseShellExecute = true;
                                s.ErrorDialog = true;
                                s.WindowStyle = ProcessWindowStyle.Normal;
                                s.Verb = "runas";
                                s.CreateNoWindow = false;
                            });
                        })
                    .Task;
                return BuildResult(result);
            }
            catch (Exception exception)
            {
                return BuildResult(exception);
            }
        }

        internal async Task<ShellResult> ExecuteAsyncWithInput(string command, string[] arguments, string standardInput, IEnumerable<KeyValuePair<string, string>> environmentVariables = default, CancellationToken cancellationToken = default)
        {
            try
            {
                // Per-call environment variables are applied after the instance's own, which
                // SetupOptions has already set.
                var task = Command.Run(
                    command,
                    arguments,
                    x => { SetupOptions(x, cancellationToken); if (environmentVariables != null) x.EnvironmentVariables(environmentVariables); });
                // Input is written and the stream closed before awaiting, so a process that reads
                // until end of input can finish.
                task.StandardInput.Write(standardInput);
                task.StandardInput.Flush();
                task.StandardInput.Close();
                var result = await task.Task;
                return BuildResult(result);
            }
            catch (Exception exception)
            {
                return BuildResult(exception);
            }
        }

        /// <summary>
        /// Keeps the absolute paths listed in /etc/shells that exist, and returns their file names,
        /// so /bin/bash gives bash. The file is read once, but the filters rerun each time the
        /// result is enumerated.
        /// </summary>
        internal static IEnumerable<string> GetLinuxShells()
        {
            return File.ReadAllLines("/etc/shells")
                .Where(line => line.StartsWith("/"))
                .Where(path => File.Exists(path))
                .Select(path => new FileInfo(path).Name);
        }

        /// <summary>
        /// A blank or whitespace value removes the variable's export lines instead of setting it. A
        /// missing file is treated as empty and is then created by the write.
        /// </summary>
        internal static void SetLinuxUserEnvironmentVariable(string variable, string value, string userShellConfigPath)
        {
            var shellFileLines = File.Exists(userShellConfigPath) ? File.ReadAllLines(userShellConfigPath) : new string[] { };
            var shellFileOutputLines = string.IsNullOrWhiteSpace(value) ? RemoveLinuxUserEnvironmentVariable(variable, shellFileLines) : SetLinuxUserEnvironmentVariable(variable, value, shellFileLines);
            File.WriteAllLines(userShellConfigPath, shellFileOutputLines);
        }

        internal static string[] SetLinuxUserEnvironmentVariable(string variable, string value, string[] shellFileLines)
        {
            // Matches lines of the form export NAME=..., with optional leading whitespace, using
            // the variable name in the pattern as given.
            IEnumerable<int> existingLines = Extensions.GetMatchingLines(new System.Text.RegularExpressions.Regex(@"^\s*export\b\s*" + variable + @"=.*$"), shellFileLines);
            var variableLine = $"export {variable}={value}";
            var newLines = new List<string>(shellFileLines);
            if (existingLines.Any())
            {
                var lineNumber = existingLines.Max();
                Logger.Info("Updating user environment variable " + variable);
                newLines[lineNumber] = variableLine;
            }
            else
            {
                Logger.Info("Adding user environment variable " + variable);
                // With no match, the export is appended at the end.
                newLines.Add(variableLine);
            }
            return newLines.ToArray();
        }

        internal static string[] RemoveLinuxUserEnvironmentVariable(string variable, string[] shellFileLines)
        {
            IEnumerable<int> existingLines = Extensions.GetMatchingLines(new System.Text.RegularExpressions.Regex(@"^\s*export\b\s*" + variable + @"=.*$"), shellFileLines);
            // Nothing matched, so the same array is returned and the caller writes the file back
            // unchanged.
            if (!existingLines.Any())
            {
                // the variable has already been removed.  return the original lines.
                return shellFileLines;
            }

            // remove all lines with the variable
            Logger.Info($"Removing {existingLines.Count()} user environment variables");
            // Every matching line is dropped, not only the last one, so duplicates disappear as
            // well.
            var newLines = new List<string>();
            for (int i = 0; i < shellFileLines.Count(); i++)
            {
                if (!existingLines.Contains(i))
                {
                    newLines.Add(shellFileLines[i]);
                }
            }
            return newLines.ToArray();
        }

        #region Helpers
        /// <summary>
        /// The working directory is set only when given, and environment variables only when
        /// non-empty. Otherwise the library's defaults apply.
        /// </summary>
        private void SetupOptions(Medallion.Shell.Shell.Options options, CancellationToken cancellationToken = default)
        {
            options.CancellationToken(cancellationToken);
            if (_workingDirectory != null)
            {
                options.WorkingDirectory(_workingDirectory);
            }

            if (_environmentVariables != null && _environmentVariables.Any())
            {
                options.EnvironmentVariables(_environmentVariables);
            }
        }

        private ShellResult BuildResult(CommandResult commandResult)
        {
            var result = new ShellResult
            {
                Success = commandResult.Success,
                Output = new List<string>(),
            };

            // A successful command reports its standard output and a failed one only its standard
            // error, split into lines. Empty text gives an empty list.
            var output = commandResult.Success ? commandResult.StandardOutput : commandResult.StandardError;
            if (!string.IsNullOrEmpty(output))
            {
                string line;
                using var sr = new StringReader(output);
                while ((line = sr.ReadLine()) != null)
                {
                    result.Output.Add(line);
                }
            }

            return result;
        }

        /// <summary>
        /// Output holds only the exception message, with no stack trace.
        /// </summary>
        private ShellResult BuildResult(Exception ex)
        {
            var result = new ShellResult();
            result.Success = false;
            result.Output = new List<string>();
            result.Output.Add(ex.Message);
            return result;
        }
        #endregion
    }
}
